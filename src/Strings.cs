namespace Valsadex;

/// <summary>
/// Captions shown for data-layer members.
/// </summary>
internal static class Strings
{
    public static string Permissions => nameof(Permissions);
}
