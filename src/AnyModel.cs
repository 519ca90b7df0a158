namespace Valsadex;

/// <summary>The wildcard entity, synthesized in every <see cref="Model"/>: a link to it accepts any entity, and every complex
/// <see cref="IComplexModel.IsA"/> it.</summary>
public class AnyModel : EntityModel
{
	/// <summary>The name of the wildcard entity.</summary>
	public const string Any = nameof(Keywords.primitives.any);

	public AnyModel()
	{
		Name = Any;
		Abstract = true;
	}
}
