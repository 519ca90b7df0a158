namespace Valsadex;

/// <summary>
/// The identity of a complex model or a link field: the names of the fields whose values together identify a value
/// ("key-wise" unique). True when it names at least one field.
/// </summary>
public class IdentitySpecification
{
    public IdentitySpecification(IEnumerable<string> fieldNames) => FieldNames = fieldNames?.ToArray() ?? [];

    public string[] FieldNames { get; }

    public bool ContainsField(string fieldName) => FieldNames.Contains(fieldName);

    /// <summary>
    /// Returns the filter that selects the values identified like the targets of <paramref name="links"/>: those having the
    /// same values in the identity fields.
    /// </summary>
    public Filter GetFilter(IEnumerable<Link> links) =>
        new(FilterOperator.All, links.Select(link => link.Target as IComplex).Where(target => target is not null)
            .SelectMany(target => FieldNames.Select(name => new FilterMember(name, Str.Null, target.SafeGet(name)))).ToArray());

    public static implicit operator bool(IdentitySpecification identity) => identity is { FieldNames.Length: > 0 };

    public override string ToString() => string.Join(", ", FieldNames);
}
