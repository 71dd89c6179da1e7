/*
 * Finds where the sentence containing an offset begins, and splits text into chunks through
 * TextChunker with 2400 as the size argument.
 */
namespace ScreenReaderTool;

internal static class SentenceNavigator
{
    public static int StartAt(string text, int offset)
    {
        var max = Math.Min(offset, text.Length);
        for (var i = max - 1; i >= 0; i--)
        {
            if (text[i] is not ('.' or '!' or '?' or '\n'))
                continue;
            // A newline always ends a sentence, but . ! ? only when followed by whitespace. For
            // example, "Hej. Du" with offset 7 returns 5.
            if (text[i] == '\n' || i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
            {
                var start = i + 1;
                while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
                return start;
            }
        }
        return 0;
    }
    public static IEnumerable<string> Split(string text) => TextChunker.SplitIntoNaturalChunks(text, 2400);
}
