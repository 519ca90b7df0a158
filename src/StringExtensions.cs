/*
 * Checks the shape of text only: identifiers, absolute URLs, email addresses, phone numbers and
 * host-and-path web folders. It also provides helpers for null-aware joining and whitespace
 * removal.
 */
namespace Valsadex;

public static partial class StringExtensions
{
    /// <summary>
    /// Null or empty input is false. The first character must be a letter or underscore and the
    /// rest letters, digits or underscores, so _a1 passes and 1a fails.
    /// </summary>
    public static bool IsValidIdentifier(this string input)
    {
        if ((input?.Length ?? 0) > 0)
            if (input![0] == '_' || char.IsLetter(input[0]))
                if (input.Skip(1).All(c => c == '_' || char.IsLetterOrDigit(c)))
                    return true;
        return false;
    }

    public static bool IsValidUrl(this string input)
    {
        try
        {
            Uri uri = new Uri(input);
            // Relative or malformed text is false, and Uri construction errors are caught.
            return uri.IsWellFormedOriginalString() && uri.IsAbsoluteUri;
        }
        catch { return false; }
    }

    public static bool IsValidEmail(this string input)
    {
        if (input != null && input.Length > 2 && input[0] != '.' && input[^1] != '.')
        {
            int i = input.IndexOf('@');
            if (i == input.LastIndexOf('@') && 0 < i)
                return i < input.LastIndexOf('.') - 1;
        }
        return false;
    }

    public static bool IsValidPhone(this string input)
    {
        int openingIndex = -1;
        int closingIndex = -1;
        int plusIndex = -1;
        int firstdigitIndex = -1;

        // Accepts only digits, whitespace, one plus, one opening parenthesis, and one closing
        // parenthesis that comes after it; any other character fails at once.
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            switch (c)
            {
                case '+': if (plusIndex >= 0) return false; plusIndex = i; break;
                case '(': if (openingIndex >= 0) return false; openingIndex = i; break;
                case ')': if (closingIndex >= 0 || openingIndex < 0) return false; closingIndex = i; break;
                default:
                    if (char.IsDigit(c)) { if (firstdigitIndex < 0) firstdigitIndex = i; }
                    else if (!char.IsWhiteSpace(c)) return false;
                    break;
            }
        }
        // A digit is required. A plus must come before the first digit and rules out parentheses,
        // so +1 555 0100 and (030) 1234 pass, while 12+3 and +(1) fail.
        if (firstdigitIndex >= 0) if (plusIndex < 0 || (plusIndex < firstdigitIndex && openingIndex < 0))
                    return closingIndex < 0 || closingIndex > openingIndex;
        return false;
    }

    public static bool IsValidWebFolder(this string input)
    {
        // Blank text and any colon fail, which rules out schemes and ports. The rest must parse as
        // an http host and path with no query or fragment, so example.org/site passes and
        // example.org/a?x=1 fails.
        if (string.IsNullOrWhiteSpace(input) || input.Contains(':')) return false;
        try
        {
            Uri uri = new Uri("http://" + input);
            return uri.IsWellFormedOriginalString() && uri.IsAbsoluteUri && !uri.IsFile && string.IsNullOrEmpty(uri.Fragment) && string.IsNullOrEmpty(uri.Query);
        }
        catch { return false; }
    }

    /// <summary>
    /// A null side yields the other, so a and b give a.b, and two nulls give null.
    /// </summary>
    public static string? Join(this string? a, string? b, char separator = '.')
        => a == null ? b : b == null ? a : $"{a}{separator}{b}";

    public static string RemoveWhitespace(this string input) => new string(input.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());
}
