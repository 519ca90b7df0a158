using System.Text;
using static Valsadex.Keywords;

namespace Valsadex;

/// <summary>A custom meta-property (primitive <c>property</c>): declares a value slot, of type <see cref="Type"/>, that complexes
/// deriving from (or mixing in) the declaring complex fill with <c>&lt;Name&gt;: &lt;value&gt;</c> (see <see cref="PropertyValues"/>).
/// A complex that declares properties is abstract.</summary>
public class Property : ModelItem
{
	string t;

	public override string ToString() => $"{primitives.property} {Name}";

	/// <summary>Property <c>type</c>: the name of a primitive, a class or an enumeration.</summary>
	public string TypeName { get => t; set => t = value; }

	/// <summary>The type of the values: a <see cref="Keywords.primitives"/> value, a <see cref="ClassModel"/> or an
	/// <see cref="EnumerationModel"/>; <c>null</c> if <see cref="TypeName"/> is not set or cannot be resolved.</summary>
	public object Type => t is null ? null
		: System.Enum.TryParse<primitives>(t, out var p) && char.IsLower(t[0]) ? p
		: (object)ModelLink.Shallow<ClassModel>(t).TryLookup(this) ?? ModelLink.Shallow<EnumerationModel>(t).TryLookup(this);

	protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
	{
		await base.OnCollectIssuesAsync(issues).NoSync();
		if (t is null)
			issues.Err($"Must specify {properties.type}.", this, properties.type.ToString());
		else if (Type is null || Type is primitives.any or primitives.property or primitives.link or primitives.end or primitives.query
			or primitives.filter or primitives.step or primitives.action or primitives.function or primitives.parameter)
			issues.Err($"'{t}' is not a primitive, class or enumeration.", this, properties.type.ToString());
	}

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (Property)newMel;
		if (t != n.t) yield return Modification.CreatePropertyChange(properties.type, t, n.t);
	}

	public override bool ApplyChanges(Modification modification) =>
		base.ApplyChanges(modification) | modification.Apply(properties.type, ref t);

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation).AppendProperty(indentation, properties.type, t);

	public override bool Declares(Enum propertyOrModifier) =>
		propertyOrModifier is properties.type ? t is not null : base.Declares(propertyOrModifier);
}
