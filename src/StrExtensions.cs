using System.Text;

namespace Valsadex;

public static class StrExtensions
{
    /// <summary>Appends the characters of <paramref name="str"/> (nothing for <see cref="Str.Null"/>).</summary>
    public static StringBuilder AppendStr(this StringBuilder sb, Str str) => sb.Append(str.AsSpan());

    /// <summary>Joins <paramref name="lines"/> into one <see cref="Str"/>, separated by a space; with <paramref name="trim"/>, each line is trimmed first.</summary>
    public static Str Reduce(this Str[] lines, bool trim)
        => string.Join(' ', lines.Select(line => trim ? line.Trim().ToString() : line.ToString()));

    public static bool IsNullOrWhitespace(this string text) => string.IsNullOrWhiteSpace(text);
}
