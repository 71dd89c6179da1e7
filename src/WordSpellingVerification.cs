/*
 * Self-checks the Word text conversions. CheckRules feeds three assertions to a caller-supplied
 * callback, and Run turns them into PASS or FAIL lines, flags failure in the exit code and writes
 * a report beside the executable.
 */
namespace ScreenReaderTool;

using System;
using System.Collections.Generic;
using System.IO;

internal static class WordSpellingVerification
{
    internal static void CheckRules(Action<bool, string> check)
    {
        // Expects only trailing carriage returns to count: 1, then 3, then 0.
        check(WordSpellingSelection.TrailingParagraphMarks("før\rrettelse\r") == 1 && WordSpellingSelection.TrailingParagraphMarks("rettelse\r\r\r") == 3 && WordSpellingSelection.TrailingParagraphMarks("før\rrettelse") == 0, "Word retains trailing paragraph boundaries and blank paragraphs outside the replacement");
        // Expects \r to become \n one for one, and both \r\n and \n to become \r, so the blank
        // paragraph survives.
        check(WordSpellingSelection.ToPlainText("A\rB\r\rC") == "A\nB\n\nC" && WordSpellingSelection.ToWordText("A\r\nB\n\nC") == "A\rB\r\rC" && WordSpellingSelection.ToWordText(WordSpellingSelection.ToPlainText("A\rB\r\rC")) == "A\rB\r\rC", "Word paragraph encoding round trips without losing blank paragraphs or changing text");
        check(WordSpellingSelection.ToPlainText("  Jeg siger \"hej\". Æble, ø og å.  ") == "  Jeg siger \"hej\". Æble, ø og å.  " && WordSpellingSelection.ToWordText("  Jeg siger \"hej\". Æble, ø og å.  ") == "  Jeg siger \"hej\". Æble, ø og å.  ", "Word format adapter preserves quotes, spaces and Danish letters verbatim");
    }

    internal static void Run()
    {
        var lines = new List<string>();
        CheckRules((ok, message) =>
        {
            lines.Add((ok ? "PASS: " : "FAIL: ") + message);
            // Only failures write ExitCode, so one failure keeps it at 1.
            if (!ok) Environment.ExitCode = 1;
        });
        // WriteAllLines replaces any earlier report of this name.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "verification-word-ranges.txt"), lines);
    }
}
