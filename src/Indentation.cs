/*
 * Indent appends four spaces to an indentation prefix, one level deeper.
 */
namespace Valsadex;

public static class Indentation
{
    public const string First = "    ";

    public static string Indent(this string s) => s.PadRight(s.Length + First.Length);
}
