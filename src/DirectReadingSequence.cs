using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using Automation = System.Windows.Automation;

namespace ScreenReaderTool;

/// <summary>
/// A sentence read directly from a UI Automation text range: its whitespace-normalized
/// text and the range it was taken from.
/// </summary>
internal sealed record DirectSentence(
    string Text,
    Automation.Text.TextPatternRange Range);

internal sealed class DirectReadingSequence
{
    private readonly Automation.AutomationElement _element;
    private readonly Automation.TextPattern _pattern;
    private Automation.Text.TextPatternRange _cursor;
    private DirectSentence? _last;
    public DirectSentence? First { get; set; }
    private bool _initial = true;
    private readonly Dictionary<string, DirectSentence> _streamed = [];

    public DirectReadingSequence(
        Automation.AutomationElement element,
        Automation.TextPattern pattern,
        Automation.Text.TextPatternRange word)
    {
        _element = element;
        _pattern = pattern;
        _cursor = word.Clone();
        _cursor.MoveEndpointByRange(
            Automation.Text.TextPatternRangeEndpoint.End,
            _cursor, Automation.Text.TextPatternRangeEndpoint.Start);
    }

    internal DirectSentence? TakeNext()
    {
        // UIA PasswordProperty is the only automatic exemption.
        if (_element.Current.IsPassword) return null;

        if (_last is not null &&
            Regex.Replace(_last.Range.GetText(-1), @"\s+", " ").Trim() != _last.Text)
            throw new InvalidOperationException(
                "Dokumentet blev ændret. Peg på teksten igen.");

        Automation.Text.TextPatternRange document = _pattern.DocumentRange;
        if (_cursor.CompareEndpoints(
                Automation.Text.TextPatternRangeEndpoint.Start,
                document,
                Automation.Text.TextPatternRangeEndpoint.End) >= 0) return null;

        // Headings are presentation-level structure and are read as a whole.
        DirectSentence? heading = TryHeading(_cursor, document);
        if (heading is not null)
        {
            _initial = false;
            Advance(heading.Range);
            _last = heading;
            return heading;
        }

        Automation.Text.TextPatternRange excerpt = _cursor.Clone();
        bool extended = false;
        if (_initial)
        {
            Automation.Text.TextPatternRange enclosing = _cursor.Clone();
            enclosing.ExpandToEnclosingUnit(Automation.Text.TextUnit.Paragraph);
            if (enclosing.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.Start, _cursor,
                    Automation.Text.TextPatternRangeEndpoint.Start) > 0 ||
                enclosing.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.End, _cursor,
                    Automation.Text.TextPatternRangeEndpoint.Start) <= 0)
                throw new InvalidOperationException(
                    "Tekstafsnittet kan ikke placeres sikkert. Brug Læs område her.");

            // Look back a bounded distance, clamped to the enclosing paragraph. This is
            // only a lower-bound search, not a recovery claim.
            excerpt.MoveEndpointByUnit(
                Automation.Text.TextPatternRangeEndpoint.Start,
                Automation.Text.TextUnit.Character, -4 * 1024);
            if (excerpt.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.Start, enclosing,
                    Automation.Text.TextPatternRangeEndpoint.Start) < 0)
                excerpt.MoveEndpointByRange(
                    Automation.Text.TextPatternRangeEndpoint.Start, enclosing,
                    Automation.Text.TextPatternRangeEndpoint.Start);
            else extended = excerpt.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.Start, enclosing,
                    Automation.Text.TextPatternRangeEndpoint.Start) > 0;
        }
        excerpt.MoveEndpointByUnit(
            Automation.Text.TextPatternRangeEndpoint.End,
            Automation.Text.TextUnit.Character, 8 * 1024);
        if (excerpt.CompareEndpoints(
                Automation.Text.TextPatternRangeEndpoint.End, document,
                Automation.Text.TextPatternRangeEndpoint.End) > 0)
            excerpt.MoveEndpointByRange(
                Automation.Text.TextPatternRangeEndpoint.End, document,
                Automation.Text.TextPatternRangeEndpoint.End);

        Automation.Text.TextPatternRange text = excerpt.Clone();
        text.MoveEndpointByRange(Automation.Text.TextPatternRangeEndpoint.End, _cursor,
            Automation.Text.TextPatternRangeEndpoint.Start);
        int offset = text.GetText(-1).Length;

        string raw = excerpt.GetText(-1);
        DigitalSentenceParser.Span span = DigitalSentenceParser.Spans(raw)
            .FirstOrDefault(s => s.End > offset && !string.IsNullOrWhiteSpace(
                raw[s.Start..s.End]));
        if (span.End <= span.Start) return null;
        if (Regex.IsMatch(raw[span.Start..span.End], "^[•◦\uf0b7]$"))
        {
            // A paragraph holding only a list marker is skipped.
            Automation.Text.TextPatternRange previous = _cursor.Clone();
            if (_cursor.Move(
                    Automation.Text.TextUnit.Paragraph, 1) is not 0 &&
                _cursor.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.Start, previous,
                    Automation.Text.TextPatternRangeEndpoint.Start) > 0)
            {
                _initial = false;
                return TakeNext();
            }
        }
        if (span.End == raw.Length && excerpt.CompareEndpoints(
                Automation.Text.TextPatternRangeEndpoint.End, document,
                Automation.Text.TextPatternRangeEndpoint.End) < 0)
            throw new InvalidOperationException(
                "Sætningen er for lang at hente sikkert. Brug Læs område her.");
        if (_initial && extended && span.Start == 0)
            throw new InvalidOperationException(
                "Sætningens start kan ikke hentes. Brug Læs område her.");
        string sentence = raw[span.Start..span.End];
        Automation.Text.TextPatternRange range = Locate(excerpt, raw, span.Start, span.End);
        _initial = false;
        Advance(range);
        return _last = new DirectSentence(
            Regex.Replace(sentence, @"\s+", " ").Trim(), range);
    }

    private void Advance(Automation.Text.TextPatternRange range)
    {
        _cursor = range.Clone();
        _cursor.MoveEndpointByRange(Automation.Text.TextPatternRangeEndpoint.Start, range,
            Automation.Text.TextPatternRangeEndpoint.End);
    }

    /// <summary>
    /// Locates raw[start..end] inside range. Endpoints are first placed by character
    /// offsets, corrected until the materialized text matches; if that fails, a text
    /// search is used whose result and preceding text must match exactly.
    /// </summary>
    internal static Automation.Text.TextPatternRange Locate(
        Automation.Text.TextPatternRange range, string raw, int start, int end)
    {
        Automation.Text.TextPatternRange Endpoint(int offset)
        {
            int displacement = offset;
            for (int i = 0; i < 16; i++)
            {
                Automation.Text.TextPatternRange e = range.Clone();
                e.MoveEndpointByRange(
                    Automation.Text.TextPatternRangeEndpoint.End, range,
                    Automation.Text.TextPatternRangeEndpoint.Start);
                e.MoveEndpointByUnit(
                    Automation.Text.TextPatternRangeEndpoint.End,
                    Automation.Text.TextUnit.Character, displacement);
                if (e.CompareEndpoints(
                        Automation.Text.TextPatternRangeEndpoint.End, range,
                        Automation.Text.TextPatternRangeEndpoint.End) > 0)
                    e.MoveEndpointByRange(
                        Automation.Text.TextPatternRangeEndpoint.End, range,
                        Automation.Text.TextPatternRangeEndpoint.End);
                string text = e.GetText(-1);
                if (text.Length == offset && raw.StartsWith(text, StringComparison.Ordinal))
                {
                    e.MoveEndpointByRange(
                        Automation.Text.TextPatternRangeEndpoint.Start, e,
                        Automation.Text.TextPatternRangeEndpoint.End);
                    return e;
                }
                int correction = offset - text.Length;
                if (correction == 0 || displacement + correction < 0) break;
                displacement += correction;
            }
            throw new InvalidOperationException(
                "Teksten kan ikke placeres sikkert. Brug Læs område her.");
        }

        try
        {
            Automation.Text.TextPatternRange anchor = Endpoint(start);
            Automation.Text.TextPatternRange close = Endpoint(end);
            Automation.Text.TextPatternRange trimmed = anchor.Clone();
            trimmed.MoveEndpointByRange(
                Automation.Text.TextPatternRangeEndpoint.End, close,
                Automation.Text.TextPatternRangeEndpoint.End);
            if (trimmed.GetText(-1) == raw[start..end]) return trimmed;
        }
        catch (InvalidOperationException) { /* fall back to a verified text search */ }

        Automation.Text.TextPatternRange found = range.FindText(raw[start..end], false, false);
        if (found is not null && found.GetText(-1) == raw[start..end])
        {
            Automation.Text.TextPatternRange before = range.Clone();
            before.MoveEndpointByRange(
                Automation.Text.TextPatternRangeEndpoint.End, found,
                Automation.Text.TextPatternRangeEndpoint.Start);
            if (before.GetText(-1) == raw[..start]) return found;
        }
        throw new InvalidOperationException(
            "Teksten kan ikke placeres sikkert. Brug Læs område her.");
    }

    private static DirectSentence? TryHeading(
        Automation.Text.TextPatternRange cursor,
        Automation.Text.TextPatternRange document)
    {
        try
        {
            // A short paragraph on a single visual line that does not end a sentence
            // is read whole as a heading.
            Automation.Text.TextPatternRange full = cursor.Clone();
            full.ExpandToEnclosingUnit(Automation.Text.TextUnit.Paragraph);
            string paragraph = full.GetText(401).Trim();
            Rect[] paragraphBounds = full.GetBoundingRectangles()
                .Where(r => !r.IsEmpty && r.Width > 2 && r.Height > 0).ToArray();
            Rect paragraphUnion = paragraphBounds.Aggregate(Rect.Empty, Rect.Union);
            if (full.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.End, cursor,
                    Automation.Text.TextPatternRangeEndpoint.Start) > 0 &&
                paragraph.Length > 1 && paragraph.Length <= 400 &&
                // Text ending in sentence punctuation is not a heading.
                !Regex.IsMatch(paragraph, @"[.!?](?:[\""”»’')\]]*)$") &&
                paragraphBounds.Length > 0 &&
                paragraphUnion.Height <= paragraphBounds.Max(r => r.Height) * 1.6)
                return new DirectSentence(
                    Regex.Replace(paragraph, @"\s+", " ").Trim(), full);

            var enclosing = cursor.Clone();
            enclosing.ExpandToEnclosingUnit(Automation.Text.TextUnit.Format);
            if (enclosing.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.End, cursor,
                    Automation.Text.TextPatternRangeEndpoint.Start) <= 0)
                return null;
            string raw = enclosing.GetText(401);
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 400) return null;
            var next = enclosing.Clone();
            next.MoveEndpointByRange(
                Automation.Text.TextPatternRangeEndpoint.Start, enclosing,
                Automation.Text.TextPatternRangeEndpoint.End);
            if (next.CompareEndpoints(
                    Automation.Text.TextPatternRangeEndpoint.Start, document,
                    Automation.Text.TextPatternRangeEndpoint.End) >= 0) return null;
            next.MoveEndpointByUnit(
                Automation.Text.TextPatternRangeEndpoint.End,
                Automation.Text.TextUnit.Character, 4);
            object current = enclosing.GetAttributeValue(
                Automation.TextPattern.FontSizeAttribute);
            object following = next.GetAttributeValue(
                Automation.TextPattern.FontSizeAttribute);
            if (current is not double cs || following is not double fs || cs < fs * 1.1)
                return null;
            return new DirectSentence(
                Regex.Replace(raw, @"\s+", " ").Trim(), enclosing);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // Returns the sentence's on-screen rectangles clipped to the element and its
    // ancestors up to the window. If none are visible and reading is still going on,
    // the range is scrolled into view once. A sentence whose text changed has none.
    public IReadOnlyList<Rect> VisibleBounds(
        DirectSentence sentence, Func<bool>? stillReading = null)
    {
        Rect[] ClippedBounds()
        {
            Rect clip = _element.Current.BoundingRectangle;
            Automation.AutomationElement? parent =
                Automation.TreeWalker.RawViewWalker.GetParent(_element);
            for (int depth = 0; parent is not null && depth < 32; depth++)
            {
                Rect bounds = parent.Current.BoundingRectangle;
                if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
                    clip.Intersect(bounds);
                if (parent.Current.ControlType == Automation.ControlType.Window) break;
                parent = Automation.TreeWalker.RawViewWalker.GetParent(parent);
            }
            return sentence.Range.GetBoundingRectangles()
                .Select(r => Rect.Intersect(r, clip))
                .Where(r => !r.IsEmpty && r.Width > 2 && r.Height > 0).ToArray();
        }
        if (Regex.Replace(sentence.Range.GetText(-1), @"\s+", " ").Trim() !=
            sentence.Text) return Array.Empty<Rect>();
        Rect[] bounds = ClippedBounds();
        if (bounds.Length == 0 && stillReading?.Invoke() != false)
        {
            sentence.Range.ScrollIntoView(true);
            bounds = ClippedBounds();
        }
        return bounds;
    }

    // The sentence last played under a text, entered as its audio starts, so that a repeated
    // text names the occurrence being played.
    private DirectSentence? Sentence(string text)
    {
        lock (_streamed) return _streamed.TryGetValue(text, out DirectSentence? sentence) ? sentence : null;
    }

    /// <summary>The sentence's bounds when it is visible as one rectangle.</summary>
    public bool TryGetRectangle(string text, out Rect bounds)
    {
        IReadOnlyList<Rect> lines = Sentence(text) is { } sentence ? VisibleBounds(sentence) : [];
        bounds = lines.Count == 1 ? lines[0] : Rect.Empty;
        return lines.Count == 1;
    }

    /// <summary>The envelope of the sentence's visible lines.</summary>
    public bool TryGetLines(string text, out Rect bounds)
    {
        IReadOnlyList<Rect> lines = Sentence(text) is { } sentence ? VisibleBounds(sentence) : [];
        bounds = lines.Aggregate(Rect.Empty, Rect.Union);
        return lines.Count > 0;
    }

    public async IAsyncEnumerable<BufferedText> Stream(
        int maxChunkChars,
        int maxSpokenChars,
        Action<DirectSentence> onPlayed,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        int spoken = 0;
        // Consume a point-located sentence exactly once.
        DirectSentence? sentence = First;
        First = null;
        while (sentence is not null)
        {
            token.ThrowIfCancellationRequested();
            DirectSentence current = sentence;
            string[] chunks = TextChunker.SplitIntoNaturalChunks(current.Text, maxChunkChars)
                .ToArray();
            int total = chunks.Sum(c => c.Length + (c.Length < maxChunkChars ? 1 : 0));
            if (spoken + total > maxSpokenChars) break;
            spoken += total;
            for (int i = 0; i < chunks.Length; i++)
                yield return new BufferedText
                {
                    Text = chunks[i] + (chunks[i].Length < maxChunkChars ? " " : ""),
                    CompleteSentence = i == chunks.Length - 1,
                    FlushBoundary = i == chunks.Length - 1,
                    BeforeAudio = i == 0 ? () => { lock (_streamed) _streamed[current.Text] = current; onPlayed(current); } : null
                };
            sentence = await Task.Run(TakeNext, token);
        }
    }
}
