/*
 * Defines emoji and symbol constants used as prefixes on command and notification texts, and maps
 * texts back to them. TryGetGlyph scans every public constant by reflection to find the one a text
 * starts with. Caption builds on it to append the constant's field name, unless the glyph is
 * structural or HideCommandTexts is set. Prefix and Postfix decorate notifications by level.
 */
using System.Reflection;

namespace Valsadex;

public static class Glyphs
{
    /// <summary>
    /// When set, Caption returns the bare glyph with no name text.
    /// </summary>
    public static bool HideCommandTexts { get; set; } = false;

    public const string Information = "ℹ\uFE0F";
    public const string Warning = "⚠\uFE0F";
    public const string Error = "😬";
    public const string Clipboard = "📋"; // assignment, agenda
    public const string Analysis = "📊"; // bar chart
    public const string Ellipsis = "…";
    public const string LookUp = "🡅";
    public const string DrillDown = "≡";
    public const string Pivot = "∟";
    public const string Ascending = "⬇"; // U+2B07 — Downwards Black Arrow
    public const string Descending = "⬆"; // U+2B06 — Upwards Black Arrow
    public const string Settings = "⚙\uFE0F";
    public const string Home = "🏡";
    public const string Position = "📍"; // here (pin)
    public const string User = "👤";
    public const string Refresh = "↔\uFE0F";
    public const string Save = "💾";
    public const string Discard = "🗑"; // 'delete'
    public const string Collapsed = "+";
    public const string Expanded = "-";
    
    public const string WebLink = "🔗";
    public const string Email = "📧";
    public const string Phone = "📞";
    public const string Sms = "💬";
    public const string Back = "⬅"; // LEFTWARDS BLACK ARROW
    public const string OK = "✓";
    public const string Selection = "✔\uFE0F"; // HEAVY CHECK MARK: current state of a toggle (distinct from the canonical ✓)
    public const string Deselect = "❌";
    public const string Create = "➕";
    public const string Delete = "➖";
    public const string Select = "👉";

    /// <summary>
    /// Collects every public constant of this class, so any added constant becomes recognisable by
    /// TryGetGlyph.
    /// </summary>
    static readonly FieldInfo[] GlyphInfos = typeof(Glyphs).GetFields(BindingFlags.Static | BindingFlags.Public).Where(f => f.IsLiteral).ToArray();

    /// <summary>
    /// Returns the first constant the text starts with; reflection does not promise field order, so
    /// which of two overlapping prefixes wins is not fixed.
    /// </summary>
    public static bool TryGetGlyph(this string text, out string glyph, out string? name)
    {
        if (text is not null) 
        {
            foreach (var f in GlyphInfos)
            {
                if (text.StartsWith(glyph = (f.GetValue(null) as string ?? string.Empty)))
                {
                    // Navigation and tree glyphs get no name, so Caption shows them alone; the
                    // others name themselves, e.g. Save gives "💾 Save".
                    name = glyph is
                        LookUp or WebLink
                        or Collapsed or Expanded
                        or Ellipsis or Pivot or DrillDown
                        ? null
                        : f.Name;
                    return true;
                }
            }
        }
        glyph = string.Empty; name = null; return false;
    }

    /// <summary>
    /// Text without a known glyph prefix throws a NullReferenceException when HideCommandTexts is
    /// off.
    /// </summary>
    public static string Caption(this string glyph) => HideCommandTexts
        ? glyph
        : TryGetGlyph(glyph, out glyph, out var text) ? text is null? glyph : $"{glyph} {text}"
        : throw null!;

    /// <summary>
    /// Debug and Progress use glyphs that are not constants of this class, so TryGetGlyph does not
    /// recognise them.
    /// </summary>
    public static string Prefix(this NotificationLevels level) => (level) switch { NotificationLevels.Debug => "🔧", NotificationLevels.Progress => "🔄", NotificationLevels.Informational => Glyphs.Information, NotificationLevels.Warning => Glyphs.Warning, NotificationLevels.Failure => Glyphs.Error, _ => string.Empty, };
    public static string Postfix(this NotificationLevels level) => (level) switch { NotificationLevels.Progress => Glyphs.Ellipsis, NotificationLevels.Failure => "❗", _ => string.Empty, };
}
