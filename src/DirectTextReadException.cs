/*
 * An exception type that carries a message together with the inner exception that caused it.
 */
namespace ScreenReaderTool;

internal sealed class DirectTextReadException : Exception
{
    internal DirectTextReadException(string message, Exception inner) : base(message, inner) { }
}
