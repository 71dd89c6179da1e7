using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class SpeechTextTests
{
    private static string[] Sentences(string text) =>
        DigitalSentenceParser.Spans(text).Select(span => text[span.Start..span.End]).ToArray();

    [Fact]
    public void DigitalSentencesEndAtPunctuationAndLineBreaksButNotAbbreviations()
    {
        Assert.Equal(["Vi kører kl. 8 fx. i bus.", "Kommer du?", "•", "Overskrift", "Sidste del uden punktum"],
            Sentences("Vi kører kl. 8 fx. i bus.  Kommer du?\r•\nOverskrift\n\nSidste del uden punktum"));
    }
}
