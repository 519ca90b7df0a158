/*
 * Declares by-name read and write access to a complex object's fields, plus its owning complex.
 */
namespace Valsadex;

public delegate System.Type ComplexTypeMap(IComplexModel complex);

public interface IComplexFront
{
    IComplex Owner
    {
        get;
    }

    bool DefinesField(string fieldName);

    object? this[string fieldName]
    {
        get;
        set;
    }
}
