namespace Valsadex;

/// <summary>A classifier: a model element that describes values, i.e. an <see cref="EnumerationModel"/> or a complex
/// (<see cref="IComplexModel"/>: <see cref="ClassModel"/>, <see cref="EntityModel"/>).</summary>
public interface IClassifierModel : IModelElement
{
}
