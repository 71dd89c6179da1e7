using Xunit;

namespace ScreenReaderTool.Tests;

public sealed class SpeechTextTests
{
    /// <summary>
    /// Formulas with digits or subscript digits are spelled out letter by letter with their counts.
    /// An all-caps word like USA and a formula inside a hyphenated word like CO2-udslip are left as
    /// written.
    /// </summary>
    [Theory]
    [InlineData("Vand er H2O.", "Vand er hå to, o.")]
    [InlineData("Salt er NaCl og ilt er O₂.", "Salt er en a, se el og ilt er o to.")]
    [InlineData("Glukose C6H12O6 i USA og CO2-udslip.", "Glukose se seks, hå tolv, o seks i USA og CO2-udslip.")]
    public void ChemicalFormulasAreSpelledOutButWordsAreNot(string text, string spoken) =>
        Assert.Equal(spoken, ChemicalFormulaReader.Prepare(text));

    [Fact]
    public void ChunksFollowSentencesAndClausesWithinTheLimit()
    {
        // "kl." and "fx." do not end a sentence, and a 600 limit keeps each whole sentence as one
        // chunk.
        Assert.Equal(["Vi mødes kl. 8 på skolen.", "Tag fx. madpakke med!"],
            TextChunker.SplitIntoNaturalChunks("Vi mødes kl. 8 på skolen. Tag fx. madpakke med!", 600));
        // With a limit of 26 the break comes at the comma, then before "det tredje": "så det andet
        // og til sidst" is 25 characters, and adding " det" would make 29.
        Assert.Equal(["Først det ene,", "så det andet og til sidst", "det tredje"],
            TextChunker.SplitIntoNaturalChunks("Først det ene, så det andet og til sidst det tredje", 26));
        // A blank line splits paragraphs even without closing punctuation.
        Assert.Equal(["Afsnit et", "Afsnit to"], TextChunker.SplitIntoNaturalChunks("Afsnit et\r\n\r\nAfsnit to", 600));
    }

    [Fact]
    public void PreBufferHoldsShortSentencesUntilTheirFlushTime()
    {
        var buffer = new TextPreBuffer(new StreamingConfig());
        Assert.Empty(buffer.Append("Hej. ", 0));
        Assert.Empty(buffer.Append("Det er f.eks. ", 100));
        // By time 600 the held first sentence is due. The second part only comes out through
        // Complete, marked incomplete because "f.eks." does not end it.
        var due = Assert.Single(buffer.Tick(600));
        Assert.Equal(("Hej. ", true), (due.Text, due.CompleteSentence));
        var rest = Assert.Single(buffer.Complete(650));
        Assert.Equal(("Det er f.eks. ", false), (rest.Text, rest.CompleteSentence));

        // The 9-character tag length is reserved out of the 50 limit, so no part may exceed 41.
        var tagged = new TextPreBuffer(new StreamingConfig { MaxChunkChars = 50, PrebufferMinChars = 10 }, "[slowly] ".Length);
        Assert.All(tagged.Append(new string('a', 30) + " " + new string('b', 30), 0), part => Assert.True(part.Text.Length <= 41));
        // A chunk limit this small is rejected when the buffer is built.
        Assert.Throws<NorriRiaApiException>(() => new TextPreBuffer(new StreamingConfig { MaxChunkChars = 20 }));
    }

    [Fact]
    public void DigitalSentencesEndAtPunctuationAndLineBreaksButNotAbbreviationsOrWrappedLines()
    {
        // Double spaces, a lone \r, a break before a capitalised line and a blank line all end
        // spans. Trailing text without punctuation is kept with its trailing space.
        const string text = "Vi kører kl. 8 fx. i bus.  Kommer du?\r•\nOverskrift\n\nSidste del uden punktum ";
        Assert.Equal(["Vi kører kl. 8 fx. i bus.", "Kommer du?", "•", "Overskrift", "Sidste del uden punktum "],
            DigitalSentenceParser.Spans(text).Select(span => text[span.Start..span.End]));
        // Here a line break before a lowercase word joins the lines into one sentence, while a
        // break after a full stop ends it.
        const string wrapped = "Opgaver inden for kernestoffet\nandre emner kan inddrages.\r\nPrøven er todelt. Ved første delprøve\r\nformelsamling.\nEfter";
        Assert.Equal(["Opgaver inden for kernestoffet\nandre emner kan inddrages.", "Prøven er todelt.", "Ved første delprøve\r\nformelsamling.", "Efter"],
            DigitalSentenceParser.Spans(wrapped).Select(span => wrapped[span.Start..span.End]));
    }
}
