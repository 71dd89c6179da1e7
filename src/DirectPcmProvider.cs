using NAudio.Wave;

namespace ScreenReaderTool;

/// <summary>
/// The PCM source the wave output plays without pause: the queued audio of the current
/// reading (its version), and silence whenever nothing is queued. Positions count the bytes
/// <see cref="Read"/> has handed out, so the output's played position tells which audio and
/// markers have been heard.
/// </summary>
internal sealed class DirectPcmProvider(WaveFormat format) : IWaveProvider
{
    private readonly object _sync = new();
    private readonly Queue<byte[]> _queue = new();
    private readonly List<(long Position, Action Marker)> _markers = [];
    private readonly List<Action> _nextMarkers = [];
    private readonly byte[] _partial = new byte[format.BlockAlign];
    private int _version = int.MinValue, _offset, _partialCount;
    private long _read, _end, _start = -1;

    public WaveFormat WaveFormat { get; } = format;

    /// <summary>Starts a new version; older audio, markers and late packets are dropped.</summary>
    public void Begin(int version)
    {
        lock (_sync) { Reset(); _version = version; }
    }

    public void End(int version)
    {
        lock (_sync) if (version == _version) Reset();
    }

    public void Clear()
    {
        lock (_sync) Reset();
    }

    private void Reset()
    {
        _queue.Clear(); _markers.Clear(); _nextMarkers.Clear();
        _offset = _partialCount = 0; _end = 0; _start = -1; _version = int.MinValue;
    }

    /// <summary>Queues whole samples; a fragment of a sample waits for the rest of it.</summary>
    public void AddSamples(int version, byte[] buffer, int offset, int count)
    {
        lock (_sync)
        {
            if (version != _version || count <= 0) return;
            int whole = (_partialCount + count) / _partial.Length * _partial.Length;
            if (whole == 0)
            {
                Array.Copy(buffer, offset, _partial, _partialCount, count);
                _partialCount += count;
                return;
            }
            var chunk = new byte[whole];
            Array.Copy(_partial, chunk, _partialCount);
            int used = whole - _partialCount;
            Array.Copy(buffer, offset, chunk, _partialCount, used);
            _partialCount = count - used;
            Array.Copy(buffer, offset + used, _partial, 0, _partialCount);
            long start = Math.Max(_end, _read);
            if (_start < 0) _start = start;
            foreach (Action marker in _nextMarkers) _markers.Add((start, marker));
            _nextMarkers.Clear();
            _queue.Enqueue(chunk);
            _end = start + whole;
        }
    }

    /// <summary>Ends a chunk of the version; half a sample left over means a damaged stream.</summary>
    public void CompleteChunk(int version)
    {
        lock (_sync)
        {
            if (version != _version || _partialCount == 0) return;
            _partialCount = 0;
            throw new InvalidOperationException("Lyden fra stemmetjenesten endte midt i et sample.");
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        lock (_sync)
        {
            int written = 0;
            while (written < count && _queue.Count > 0)
            {
                byte[] chunk = _queue.Peek();
                int part = Math.Min(count - written, chunk.Length - _offset);
                Array.Copy(chunk, _offset, buffer, offset + written, part);
                written += part;
                _offset += part;
                if (_offset == chunk.Length) { _queue.Dequeue(); _offset = 0; }
            }
            Array.Clear(buffer, offset + written, count - written);
            _read += count;
            return count;
        }
    }

    /// <summary>The marker runs when the next audio added to the version starts playing.</summary>
    public void MarkNextAudio(int version, Action marker)
    {
        lock (_sync) if (version == _version) _nextMarkers.Add(marker);
    }

    public IEnumerable<Action?> TakePlayedMarkers(int version, long position)
    {
        lock (_sync)
        {
            if (version != _version) return [];
            Action?[] played = [.. _markers.Where(m => m.Position <= position).Select(m => m.Marker)];
            _markers.RemoveAll(m => m.Position <= position);
            return played;
        }
    }

    public bool HasPlayed(int version, long position)
    {
        lock (_sync) return version == _version && _start >= 0 && position > _start;
    }

    public long PendingPlaybackBytes(int version, long position)
    {
        lock (_sync) return version == _version ? Math.Max(0, _end - position) : 0;
    }

    public bool IsDrained(int version, long position)
    {
        lock (_sync) return version != _version || position >= _end;
    }
}
