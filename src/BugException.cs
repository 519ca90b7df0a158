namespace Valsadex;

/// <summary>
/// Thrown when an internal consistency check fails, i.e. on a defect of Valsadex rather than a misuse by the caller.
/// </summary>
public class BugException : ValsadexException
{
    public BugException(string message, Exception inner = null)
        : base(message, inner)
    {
    }
}
