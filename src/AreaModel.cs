namespace Valsadex;

/// <summary>The model of an area (classifier <c>area</c>): a top-level container of a model. At deployment one area entity is
/// created for each area that is not abstract; an area declared in a <see cref="Library"/> is abstract.</summary>
public class AreaModel : ContainerModel
{
	protected override bool IsValidScope(IModelElement scope) => scope is Valsadex.Model;
}
