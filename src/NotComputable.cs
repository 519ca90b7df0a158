namespace Valsadex;

/// <summary>
/// The result of an evaluation that error prevention rules do not allow to compute; unlike <see cref="Nil"/> it is not a value.
/// </summary>
public sealed class NotComputable
{
    public static readonly NotComputable Instance = new();

    NotComputable() { }

    public override string ToString() => "not computable";
}
