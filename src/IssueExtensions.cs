/*
 * Converts between issue severity levels and the glyph prefixes they put on strings.
 */
using System.Collections;

namespace Valsadex;

public static partial class IssueExtensions
{
    /// <summary>
    /// Uses the most severe level present; null or empty input gives an empty string.
    /// </summary>
    public static string GetGlyph(this IEnumerable<Issue>? issues) => issues != null && issues.Any() ? GetGlyph(issues.Max(i=>i.Level)) : string.Empty;
    public static string GetGlyph(this Issue.Levels level) => level switch
    {
        Issue.Levels.Information => Glyphs.Information,
        Issue.Levels.Warning => Glyphs.Warning,
        Issue.Levels.Error => Glyphs.Error,
        _ => string.Empty
    };

    public static Issue.Levels? GetIssueLevel(this string? input)
    {
        if (input == null) return null;
        if (input.StartsWith(Glyphs.Information)) return Issue.Levels.Information;
        if (input.StartsWith(Glyphs.Warning)) return Issue.Levels.Warning;
        if (input.StartsWith(Glyphs.Error)) return Issue.Levels.Error;
        return null;
    }

    public static string PrefixIssueLevel(this string input, Issue.Levels?  level)
    {
        var glyph = level.HasValue ? level.Value.GetGlyph() : null;
        // All three level glyphs are two UTF-16 chars long, so removing Error's length strips any
        // of them. A null level just drops the old marker, and "⚠️x" with Error becomes "😬x".
        var remainder = input.GetIssueLevel().HasValue ? input[Glyphs.Error.Length..] : input;
        return (glyph + remainder);
    }
}
