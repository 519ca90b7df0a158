namespace Valsadex;

/// <summary>
/// Valsadex issues two different kinds of notifications to Interactives: Property Changes and Structure Changes.
/// By Structure Changes we mean Links being added and/or removed, as well as children being added, removed and/or reorganized.
/// Other notifications not covered by either Property Changes and Structure Changes must be issued by explicit API calls.
/// (Such events mostly concern marked-as-deleted messages and Blob content changes.)
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
                AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
public class InteractivityAttribute : Attribute
{
    public InteractivityAttribute() { }
    public InteractivityAttribute(Importance importance)
    {
        this.Importance = importance;
    }

    public InteractivityAttribute(string caption)
    {
        Caption = caption;
    }

    public InteractivityAttribute(string caption, Importance importance)
    {
        Caption = caption;
        this.Importance = importance;
    }
    /// <summary>
    /// Year-first, so string order matches date order.
    /// </summary>
    public static string PromotionDateTimeFormat = "yyyy-MM-dd";    // I.e. sortable

    public string Caption;
    public string DateTimeFormat => DateAndTimeFormat.Item1;
    public string TimeSpanFormat => DateAndTimeFormat.Item2;

    /// <summary>
    /// Read on each access, so a change to the static defaults affects later reads. A null or
    /// unknown DataFormat falls back to those defaults.
    /// </summary>
    public (string, string) DateAndTimeFormat
        => DataFormat switch
        {
            "f" => ("d", "t"),          // short date + short time
            "F" => ("D", "T"),          // long date + long time
            "s" => ("yyyy-MM-dd",       // sortable date & time
                    "HH:mm:ss"),
            _ => (DefaultDateTimeFormat, 
                  DefaultTimeSpanFormat)
        };

    /// <summary>
    /// Static and writable; a change applies to every attribute whose DataFormat is not "f", "F" or
    /// "s".
    /// </summary>
    public static string DefaultDateTimeFormat = "D";   // I.e. per culture and long
    public static string DefaultTimeSpanFormat = "T";   // I.e. per culture and long

    /// <summary>
    /// Stays null unless an importance is given, so "not specified" differs from any Importance
    /// value.
    /// </summary>
    public Importance? Importance;
    public string DataFormat;
    public string CopyFormat;
}
