using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace ScreenReaderTool;

/// <summary>
/// ElevenLabs speech service: <see cref="Speak"/>'s fire-and-forget form,
/// and <see cref="SpeakAsync"/>'s awaitable form with an optional
/// <see cref="SpeechSequenceContext"/> for chained prosody.
/// </summary>
internal sealed class SpeechService : IDisposable
{
    public event Action<Exception> SpeechFailed;
    public event Action<string, Exception> PlaybackFailed;
    public event Action<string> SpeechSucceeded;

    public const string ElevenLabsEngine = "elevenlabs";
    private const int ElevenLabsSampleRate = 24000;
    private const int ElevenLabsChannels = 1;
    private const int ElevenLabsBitsPerSample = 16;

    private readonly ElevenLabsService _elevenLabs = new(null);
    private readonly object _audioLock = new();
    private WaveOutEvent _waveOut;
    private DirectPcmProvider _pcmProvider;
    private bool _disposed;
    private System.Threading.CancellationTokenSource _elevenLabsCancellation;
    /// <summary>
    /// Every Speak, SpeakAsync, Stop and BeginStreaming bumps this. A running request compares its
    /// captured value against it and quits once the two differ.
    /// </summary>
    private int _speakVersion;
    public void Speak(string text, string apiKey, string voiceId, string pacingMode)
    {
        // Stopping before the blank check means empty text still silences current speech.
        Stop();
        if (string.IsNullOrWhiteSpace(text)) return;
        int version = Interlocked.Increment(ref _speakVersion);
        // Not awaited, so failures surface only through SpeechFailed and PlaybackFailed.
        _ = SpeakWithElevenLabsAsync(text, apiKey, voiceId, "eleven_v4_turbo", pacingMode, version);
    }

    public void Stop()
    {
        // This increment invalidates any in-flight request even when no new one follows.
        Interlocked.Increment(ref _speakVersion);
        CancelElevenLabsRequest();
        lock (_audioLock) { _pcmProvider?.Clear(); }
    }

    public async Task SpeakAsync(
        string text, string apiKey, string voiceId, string pacingMode,
        SpeechSequenceContext context = null)
    {
        Stop();
        if (string.IsNullOrWhiteSpace(text)) return;
        int version = Interlocked.Increment(ref _speakVersion);
        // With reportFailure false, errors are rethrown to the caller instead of raising
        // SpeechFailed. Cancellation still completes quietly.
        await SpeakWithElevenLabsAsync(
            text, apiKey, voiceId, "eleven_v4_turbo", pacingMode, version,
            reportFailure: false, context);
    }

    public void Dispose()
    {
        Stop();
        lock (_audioLock)
        {
            // Set under the lock so EnsurePcmPlayback throws ObjectDisposedException instead of
            // reopening output after disposal.
            _disposed = true;
            _waveOut?.Dispose();
            _waveOut = null;
            _pcmProvider = null;
        }
    }

    /// <summary>
    /// Opens the playback output ahead of time so the first passage can
    /// start without delay.
    /// </summary>
    public void PreparePlayback()
    {
        try { lock (_audioLock) { EnsurePcmPlayback(); } }
        catch { /* Warm-up failures should not block core flows. */ }
    }

    /// <summary>
    /// Opens a playback stream that can be fed as audio arrives rather than
    /// only once a whole recording has been collected.
    /// A new <see cref="Speak"/> or <see cref="SpeakAsync"/> supersedes it.
    /// </summary>
    internal IStreamingPlayback BeginStreaming()
    {
        Stop();
        return StartPcmPlayback(Interlocked.Increment(ref _speakVersion));
    }

    private async Task SpeakWithElevenLabsAsync(
        string text, string apiKey, string voiceId, string modelId,
        string pacingMode, int version, bool reportFailure = true,
        SpeechSequenceContext context = null)
    {
        try
        {
            // Without a caller's context, prosody is chained only across this call's chunks.
            context ??= new SpeechSequenceContext();
            System.Threading.CancellationToken cancellation =
                CreateElevenLabsCancellationToken();
            using var playback = StartPcmPlayback(version);
            foreach (string chunk in TextChunker.SplitIntoNaturalChunks(
                MathSpeech.Normalize(text),
                ElevenLabsService.SpeechTextLimit(modelId, pacingMode)))
            {
                if (version != _speakVersion) return;
                await _elevenLabs.StreamSpeechPcmAsync(
                    apiKey, voiceId, modelId, chunk, pacingMode,
                    playback.AddSamples, cancellation,
                    context.PreviousText).ConfigureAwait(false);
                if (version != _speakVersion) return;
                // Finish this request's trailing audio before sending
                // the next passage, so its prosody is never interleaved.
                playback.CompleteChunk();
                await playback
                    .WaitUntilDrainedAsync(version, () => _speakVersion)
                    .ConfigureAwait(false);
                // A cancelled request ends here through the silent OperationCanceledException
                // handler.
                cancellation.ThrowIfCancellationRequested();
                if (version != _speakVersion) return;
                // Recorded only after its audio has drained and the request is still current, so
                // the next chunk continues from speech that actually played.
                context.Played(chunk);
            }
            await playback.WaitUntilDrainedAsync(version, () => _speakVersion)
                .ConfigureAwait(false);
            if (version == _speakVersion)
                SpeechSucceeded?.Invoke(ElevenLabsEngine);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (version == _speakVersion)
                PlaybackFailed?.Invoke(ElevenLabsEngine, exception);
            // For SpeakAsync, PlaybackFailed has already fired. The caller receives the exception
            // instead of SpeechFailed.
            if (!reportFailure) throw;
            if (version == _speakVersion)
                SpeechFailed?.Invoke(exception);
        }
    }

    private void EnsurePcmPlayback()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A still-playing output is reused; a stopped one is disposed and replaced.
        if (_waveOut is { PlaybackState: PlaybackState.Playing }) return;
        _waveOut?.Dispose();
        _waveOut = null;
        // 24000 Hz, 16-bit mono is 48000 bytes per second.
        var provider = new DirectPcmProvider(new WaveFormat(
            ElevenLabsSampleRate, ElevenLabsBitsPerSample, ElevenLabsChannels));
        var output = new WaveOutEvent
        {
            DesiredLatency = 80,
            NumberOfBuffers = 3
        };
        try
        {
            output.Init(provider);
            output.Volume = 1f;
            output.Play();
            // Assigned only after Play succeeds, so a failed Init or Play never leaves a
            // half-started output stored.
            _waveOut = output;
            _pcmProvider = provider;
        }
        catch
        {
            output.Dispose();
            throw;
        }
    }

    private PcmPlaybackSession StartPcmPlayback(int version)
    {
        lock (_audioLock)
        {
            // A request superseded before playback opens ends as a cancellation, not an error.
            if (version != _speakVersion)
                throw new OperationCanceledException();
            EnsurePcmPlayback();
            _pcmProvider.Begin(version);
            return new PcmPlaybackSession(
                _pcmProvider, version, () => _waveOut.GetPosition(),
                () => _waveOut.PlaybackState == PlaybackState.Playing);
        }
    }

    private System.Threading.CancellationToken CreateElevenLabsCancellationToken()
    {
        // Only one request token is live; creating one cancels the previous request.
        CancelElevenLabsRequest();
        var source = new System.Threading.CancellationTokenSource();
        _elevenLabsCancellation = source;
        return source.Token;
    }

    private void CancelElevenLabsRequest()
    {
        System.Threading.CancellationTokenSource source = _elevenLabsCancellation;
        _elevenLabsCancellation = null;
        if (source == null) return;
        source.Cancel();
        source.Dispose();
    }
}
