namespace ScreenReaderTool;

/// <summary>
/// Carries the most recently played passage so the next request can
/// continue its prosody.
/// </summary>
internal sealed class SpeechSequenceContext
{
    /// <summary>
    /// Null until Played is first called; then the last passage that finished playing.
    /// </summary>
    public string PreviousText { get; private set; }

    public void Played(string text)
    {
        PreviousText = text;
    }
}
