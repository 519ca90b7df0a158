namespace Valsadex;

/// <summary>
/// A <see cref="ComplexModel" /> model object.
/// </summary>
public interface IComplex
{
    Ownership? Ownership { get; }
    bool IsSynthesized { get; }
    void Realize();
    /// <summary>
    /// The model of the type represented by this instance.
    /// </summary>
    IComplexModel ComplexModel { get; }
    IDictionary<string, object?> Values { get; }

    object? this[string fieldName] { get; set; }

    /// <summary>
    /// Makes a copy of the item.
    /// </summary>
    IComplex Clone();

    object? this[Field field]
    {
        get => Values[field.Name];
        // Writes go through PrepareForAssignment before being stored under the field's name. Reads
        // return the stored value as it is.
        set => Values[field.Name] = IComplexExtensions.PrepareForAssignment(this, field, value);
    }
}
