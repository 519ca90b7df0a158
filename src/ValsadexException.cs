/*
 * Abstract base for library exceptions, carrying a message and an optional inner exception.
 */
namespace Valsadex;

public abstract class ValsadexException : Exception
{
    protected internal ValsadexException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
