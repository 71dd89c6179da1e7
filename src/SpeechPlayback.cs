/*
 * A contract for playback fed with audio bytes incrementally. By default, ConfigureBuffer does
 * nothing and MarkNextAudio runs the marker immediately.
 */
namespace ScreenReaderTool;

internal interface IStreamingPlayback : IDisposable
{
    long? FirstPlaybackMs { get; }
    Task AddAsync(byte[] bytes, System.Diagnostics.Stopwatch clock, CancellationToken token);
    Task DrainAsync(CancellationToken token);
    void ConfigureBuffer(int maxAudioAheadMs) { }
    void MarkNextAudio(Action marker) => marker?.Invoke();
}
