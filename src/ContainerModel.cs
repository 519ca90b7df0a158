using System.Text;
using static Valsadex.Keywords;

namespace Valsadex;

/// <summary>The model of a container (classifier <c>container</c>): a global entity whose children are the collections of its
/// nested entities, and that grants permissions through <see cref="Permissions"/>. A container is single.</summary>
public class ContainerModel : EntityModel
{
	List<PermissionExpression> pms;

	/// <summary>Property <c>permissions</c>: the permission expressions evaluated by the container's entity.</summary>
	public List<PermissionExpression> Permissions { get => pms ??= new(); set => pms = value; }

	public override bool IsMultiple => false;

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (ContainerModel)newMel;
		if (!NullIfEmpty(pms).SeqEquals(NullIfEmpty(n.pms)))
			yield return Modification.CreatePropertyChange(properties.permissions, NullIfEmpty(pms), NullIfEmpty(n.pms));
	}

	static List<PermissionExpression> NullIfEmpty(List<PermissionExpression> list) => list is { Count: > 0 } ? list : null;

	public override bool ApplyChanges(Modification modification)
	{
		var list = NullIfEmpty(pms);
		if (!modification.Apply(properties.permissions, ref list))
			return base.ApplyChanges(modification);
		pms = list;
		base.ApplyChanges(modification);
		return true;
	}

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation).AppendProperty(indentation, properties.permissions, NullIfEmpty(pms)?.Format());

	public override bool Declares(Enum propertyOrModifier) =>
		propertyOrModifier is properties.permissions ? NullIfEmpty(pms) is not null : base.Declares(propertyOrModifier);
}
