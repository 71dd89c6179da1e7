using System.Text.RegularExpressions;

namespace ScreenReaderTool;

/// <summary>
/// Finds the sentences of text read from a document: each sentence ends at sentence
/// punctuation (as TextChunker splits sentences), at a line or paragraph break, or at the end of the text.
/// A single line break followed by a lower-case letter only wraps the sentence.
/// </summary>
internal static class DigitalSentenceParser
{
    internal readonly record struct Span(int Start, int End);

    public static IEnumerable<Span> Spans(string text)
    {
        int start = 0;
        foreach (Match ending in Regex.Matches(text, @"[.!?]+[\""”»’')\]]*(?=\s|$)|\r\n?|[\n\v\f\u2028\u2029]"))
        {
            if (ending.Value[0] == '.' && !EndsSentence(text, ending)) continue;
            int after = ending.Index + ending.Length;
            if (char.IsWhiteSpace(ending.Value[0]) && after < text.Length && char.IsLower(text[after])) continue;
            int end = char.IsWhiteSpace(ending.Value[0]) ? ending.Index : ending.Index + ending.Length;
            Span? span = Trimmed(text, start, end);
            if (span is not null) yield return span.Value;
            start = ending.Index + ending.Length;
        }
        while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
        if (start < text.Length) yield return new Span(start, text.Length);
    }

    // The abbreviation rules of TextChunker's sentence split.
    private static bool EndsSentence(string text, Match ending)
    {
        int next = ending.Index + ending.Length;
        while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
        if (next >= text.Length) return true;
        string previous = Regex.Match(text[..ending.Index], @"[\p{L}.]+$").Value;
        return !(TextChunker.Abbreviations.Contains(previous) ||
            (previous.Length == 1 && char.IsUpper(previous[0]) && char.IsUpper(text[next])) ||
            (ending.Value.StartsWith("..", StringComparison.Ordinal) && char.IsLower(text[next])));
    }

    private static Span? Trimmed(string text, int start, int end)
    {
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return end > start ? new Span(start, end) : null;
    }
}
