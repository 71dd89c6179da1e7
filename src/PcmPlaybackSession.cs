/*
 * Feeds PCM audio to a shared DirectPcmProvider for one playback version while limiting how far
 * writing runs ahead of the position that is actually playing. AddAsync writes only as much as the
 * buffer limit allows and polls every 5 ms otherwise. A background loop started in the constructor
 * delivers markers once playback reaches them. DrainAsync and WaitUntilDrainedAsync wait until the
 * provider reports the version drained. Dispose stops marker delivery and ends the version.
 */
using System.Diagnostics;

namespace ScreenReaderTool;

/// <summary>Controls incremental PCM writes against the actual shared-WASAPI reader position.</summary>
sealed class PcmPlaybackSession : IStreamingPlayback
{
    private readonly DirectPcmProvider _provider;
    /// <summary>
    /// Every call into the provider passes this value, so the queues, markers and drain state of
    /// this session are kept apart from other versions.
    /// </summary>
    private readonly int _version;
    private readonly Func<long> _position;
    private readonly Func<bool> _isPlaying;
    private int _bufferLimitBytes;
    public long? FirstPlaybackMs { get; private set; }
    /// <summary>
    /// Cancelled only by Dispose, which stops both the polling loop and any marker delivery still
    /// in progress.
    /// </summary>
    private readonly CancellationTokenSource _markers = new();

    public PcmPlaybackSession(DirectPcmProvider provider, int version, Func<long> position, Func<bool> isPlaying)
    {
        _provider = provider;
        _version = version;
        _position = position;
        _isPlaying = isPlaying;
        ConfigureBuffer(2500);
        // Started without being awaited; it runs until Dispose.
        _ = PollMarkers();
    }

    public void MarkNextAudio(Action marker) => _provider.MarkNextAudio(_version, marker);
    private void DeliverMarkers()
    {
        foreach (var marker in _provider.TakePlayedMarkers(_version, _position()))
        {
            if (_markers.IsCancellationRequested) return;
            try { marker?.Invoke(); } catch { /* A caller action must not disrupt playback */ }
        }
    }
    private async Task PollMarkers()
    {
        try { while (!_markers.IsCancellationRequested) { DeliverMarkers(); await Task.Delay(5, _markers.Token).ConfigureAwait(false); } }
        catch (OperationCanceledException) { } catch { /* terminal marker errors are non-audio */ }
    }

    /// <summary>
    /// Converts milliseconds to bytes. For example, 2500 ms at 48,000 bytes per second gives
    /// 120,000,000 / 1000 = 120,000 bytes. The checked multiplication throws on overflow instead of
    /// wrapping.
    /// </summary>
    public void ConfigureBuffer(int milliseconds) => _bufferLimitBytes = checked(milliseconds * _provider.WaveFormat.AverageBytesPerSecond) / 1000;

    public void AddSamples(byte[] bytes, int count) => _provider.AddSamples(_version, bytes, 0, count);
    public void CompleteChunk() => _provider.CompleteChunk(_version);

    public async Task AddAsync(byte[] bytes, Stopwatch clock, CancellationToken token)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            token.ThrowIfCancellationRequested();
            // Fails as soon as output stops, so the loop does not wait for a reader position that
            // no longer moves.
            if (!_isPlaying()) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", null, false, null, null);
            var actual = _position();
            // ??= records only the first time the provider reports this version as played.
            if (_provider.HasPlayed(_version, actual)) FirstPlaybackMs ??= clock.ElapsedMilliseconds;
            // Space left is the limit minus the bytes that are queued but not yet played at the
            // current reader position.
            var available = _bufferLimitBytes - _provider.PendingPlaybackBytes(_version, actual);
            if (available < 2) { await Task.Delay(5, token).ConfigureAwait(false); continue; }
            var count = (int)Math.Min(available, bytes.Length - offset);
            // For example, with 7 bytes free and 10 remaining, count goes from 7 to 6. The final
            // piece is written as it is.
            if (count < bytes.Length - offset) count -= count % 2; // retain whole PCM frames
            _provider.AddSamples(_version, bytes, offset, count); offset += count;
        }
    }
    public async Task DrainAsync(CancellationToken token)
    {
        // Completing the chunk first means the provider can report the version as drained.
        CompleteChunk();
        while (!_provider.IsDrained(_version, _position()))
        {
            token.ThrowIfCancellationRequested();
            if (!_isPlaying()) throw new NorriRiaApiException("PROVIDER_UNAVAILABLE", null, false, null, null);
            await Task.Delay(5, token).ConfigureAwait(false);
        }
        // Delivers markers reached at the very end straight away, without waiting for the next 5
        // ms poll.
        DeliverMarkers();
    }

    public async Task WaitUntilDrainedAsync(int version, Func<int> currentVersion)
    {
        // Also returns early once currentVersion no longer equals version. This wait takes no
        // cancellation token.
        while (version == currentVersion() && !_provider.IsDrained(_version, _position()))
        {
            if (!_isPlaying()) throw new InvalidOperationException("Lydudgangen stoppede under oplæsningen.");
            await Task.Delay(5).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Markers are stopped before the version is ended, so no marker is run for audio that will
        // not play.
        _markers.Cancel();
        _provider.End(_version);
    }
}
