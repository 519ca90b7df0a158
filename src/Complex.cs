namespace Valsadex;

/// <summary>
/// Helpers for <see cref="IComplex"/> values.
/// </summary>
public static class Complex
{
    /// <summary>
    /// Returns the name of <paramref name="field"/> qualified by the owning entity and the path of class fields that leads to
    /// <paramref name="complex"/>, for messages.
    /// </summary>
    public static string GetFullFieldName(IComplex complex, Field field) =>
        string.Join(".", new object[] { (object)complex.FindOwningEntity() ?? complex.ComplexModel }
            .Concat(complex.GetClassPath().Select(f => f.Name)).Append(field.Name));
}
