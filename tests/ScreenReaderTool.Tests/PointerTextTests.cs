using ScreenReaderTool;
using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class PointerTextTests
{
    [Theory]
    [InlineData("Dette er en løs sætning.", true)]
    [InlineData("Hvad sker der nu? Mere", true)]
    [InlineData("Arkiv Rediger Vis Hjælp", false)]
    [InlineData("Gem som.pdf", false)]
    [InlineData("Hjælp.", false)]
    public void ProseNeedsWordsEndingInSentencePunctuation(string text, bool prose) =>
        Assert.Equal(prose, PointerReader.LooksLikeProse(text));

    [Fact]
    public void ControlLabelsDropShortcutsNeighboursAndIconGlyphs()
    {
        Assert.Equal("Hjælp", PointerReader.FirstControlLine("Hjælp\tF1\nAndre funktioner"));
        Assert.Equal("Gem", PointerReader.FirstControlLine("\uE8A5 Gem"));
        Assert.Null(PointerReader.FirstControlLine(new string('a', 101) + "\nKort"));
        Assert.Null(PointerReader.FirstControlLine(null));
        Assert.Equal("Åbn", PointerReader.CleanControlLabel(" Åbn\u0001 "));
        Assert.Null(PointerReader.CleanControlLabel("\uE8A5"));
        Assert.Null(PointerReader.CleanControlLabel("— · —"));
    }

    [Fact]
    public void WordSelectionRulesHold() => WordSpellingVerification.CheckRules((ok, message) => Assert.True(ok, message));
}
