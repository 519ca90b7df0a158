namespace Valsadex;

public static class ExceptionExtensions
{
    /// <summary>
    /// Returns the messages of an exception and of its inner exceptions, outermost first, separated by " > ".
    /// </summary>
    public static string GetTraceString(this Exception exception)
    {
        var messages = new List<string>();
        for (var e = exception; e is not null; e = e.InnerException)
            if (!messages.Contains(e.Message))
                messages.Add(e.Message);
        return string.Join(" > ", messages);
    }
}
