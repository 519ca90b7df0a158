namespace Valsadex;

/// <summary>
/// The quantifier that takes all elements: as a count, the largest one.
/// </summary>
public sealed class AllQuantifier
{
    public static readonly AllQuantifier Instance = new();

    AllQuantifier() { }

    public static explicit operator uint(AllQuantifier quantifier) => uint.MaxValue;

    public override string ToString() => "all";
}
