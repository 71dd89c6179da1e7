/*
 * Splits streamed text deltas into chunks for speech, each at most MaxChunkChars minus the pacing
 * tag length. Append adds a delta, Tick re-checks timers and Complete flushes at the end of the
 * stream, all through Take. Take cuts at the last sentence end when enough text or time has built
 * up, otherwise at a word boundary or a hard limit. Callers pass a millisecond clock, which is
 * compared with the time the oldest pending text began waiting.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace ScreenReaderTool;

internal sealed class BufferedText
{
    public required string Text { get; init; }
    public bool CompleteSentence { get; init; }
    public bool FlushBoundary { get; init; }
    public Action? BeforeAudio { get; init; }
}

internal sealed class TextPreBuffer
{
    private static readonly Regex Abbreviation = new(@"(?:\b(?:bl\.a|f\.eks|dvs|osv|ca|hr|fr|dr|nr|kl|st|mio|mia)|\b[A-ZÆØÅ])\.$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly StreamingConfig _config;
    private readonly int _limit;
    private readonly StringBuilder _pending = new();
    /// <summary>
    /// -1 while the buffer is empty; set when text first arrives and reset to the cut time after
    /// each chunk leaves.
    /// </summary>
    private long _waitingSince = -1;

    public TextPreBuffer(StreamingConfig config, int pacingTagLength = 0)
    {
        config.Validate(pacingTagLength);
        _config = config;
        // Room is kept for the pacing tag added to each chunk, e.g. MaxChunkChars 250 with a
        // 10-char tag gives 240.
        _limit = config.MaxChunkChars - pacingTagLength;
    }

    public IReadOnlyList<BufferedText> Append(string delta, long nowMs)
    {
        if (_pending.Length == 0)
            _waitingSince = nowMs;
        _pending.Append(delta);
        return Take(nowMs, false);
    }

    public IReadOnlyList<BufferedText> Tick(long nowMs) => Take(nowMs, false);
    public IReadOnlyList<BufferedText> Complete(long nowMs) => Take(nowMs, true);

    private IReadOnlyList<BufferedText> Take(long now, bool end)
    {
        var result = new List<BufferedText>();
        while (_pending.Length > 0)
        {
            string pending = _pending.ToString();
            int limit = Math.Min(_limit, pending.Length);
            int sentenceBoundary = 0;
            int wordBoundary = 0;
            for (int i = 0; i < limit; i++)
            {
                if (char.IsWhiteSpace(pending[i])) wordBoundary = i + 1;
                if (!".?!:;".Contains(pending[i])) continue;
                // Punctuation at the very end of the buffer only counts once Complete is called,
                // because a later delta may continue the sentence.
                if (i + 1 == pending.Length && !end) continue;
                if (i + 1 < pending.Length && !char.IsWhiteSpace(pending[i + 1])) continue;
                // Skips a period that ends a listed abbreviation or a single letter, tested on the
                // text up to and including the period.
                if (pending[i] == '.' && (Abbreviation.IsMatch(pending[..(i + 1)]) || (i > 0 && char.IsDigit(pending[i - 1]) && i + 1 < pending.Length && char.IsDigit(pending[i + 1])))) continue;
                sentenceBoundary = i + 1;
                while (sentenceBoundary < limit && char.IsWhiteSpace(pending[sentenceBoundary])) sentenceBoundary++;
            }
            bool shortSentenceDue = sentenceBoundary > 0 && now - _waitingSince >= _config.ShortSentenceFlushMs;
            int take = 0;
            bool complete = false;
            // Example with PrebufferMinChars 20: "Hej. Med" has a boundary at 5, so it is held
            // until ShortSentenceFlushMs passes, unless the buffer is full and
            // PreferSentenceBoundary is set.
            if (sentenceBoundary >= _config.PrebufferMinChars || shortSentenceDue || (sentenceBoundary > 0 && pending.Length >= _limit && _config.PreferSentenceBoundary))
            {
                take = sentenceBoundary; complete = true;
            }
            else if (pending.Length >= _limit)
            {
                // With no whitespace in range, a full buffer is cut hard at the limit.
                take = wordBoundary > 0 ? wordBoundary : _limit;
            }
            else if (now - _waitingSince >= _config.MaxWaitMs && wordBoundary >= _config.PrebufferMinChars)
            {
                take = wordBoundary;
            }
            else if (end)
            {
                take = limit; complete = sentenceBoundary == take;
            }
            if (take == 0) break;
            // Moves the cut back by one so a surrogate pair is not split between chunks.
            if (take < pending.Length && char.IsHighSurrogate(pending[take - 1]) && char.IsLowSurrogate(pending[take])) take--;
            result.Add(new BufferedText { Text = pending[..take], CompleteSentence = complete });
            _pending.Remove(0, take);
            _waitingSince = _pending.Length == 0 ? -1 : now;
        }
        return result;
    }
}
