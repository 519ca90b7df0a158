namespace Valsadex;

/// <summary>
/// How the members of a <see cref="Filter"/> combine: a value matches when it matches any or all of them.
/// </summary>
public enum FilterOperator { Any, All }

/// <summary>
/// A condition on field values made of <see cref="FilterMember"/>s combined by a <see cref="FilterOperator"/>.
/// </summary>
public class Filter
{
    public Filter(FilterOperator op, FilterMember[] filters = null) => (Operator, Members) = (op, filters ?? []);

    public FilterOperator Operator { get; }

    public FilterMember[] Members { get; }

    public override string ToString() => string.Join(Operator == FilterOperator.All ? " & " : " | ", Members.Select(m => m.ShortFormat()));
}
