/*
 * Kinds of text a reading covers, including none available.
 */
namespace ScreenReaderTool;


internal enum ReadingKind
{
    MenuItem,
    Sentence,
    Paragraph,
    Unavailable
}
