using System.Text;
using Valsadex.Modeling;
using static Valsadex.Keywords;

namespace Valsadex;

/// <summary>The model of a class (classifier <c>class</c>): a structured value type. Its values are instances embedded in the
/// complex that holds them (class fields), not stored items.</summary>
public class ClassModel : ComplexModel
{
	Expr? cpx;

	/// <summary>The base class, or <c>null</c>.</summary>
	public new ClassModel Base => base.Base as ClassModel;

	/// <summary>The runtime CLR type of the instances; set at deployment.</summary>
	public new Type RuntimeType { get => type; set => type = value; }

	/// <summary>Property <c>comparison</c>: an expression that compares an instance with <c>$other</c>, giving a negative number,
	/// zero or a positive number.</summary>
	public Expr Comparison { get => cpx ?? Base?.Comparison ?? Str.Null; set => cpx = value; }

	/// <summary>All entities that can hold instances of this class: those with a class field of this class or a derived one.</summary>
	public IEnumerable<EntityModel> AllEntities => (Model?.SelfAndReferringModels ?? Enumerable.Empty<Model>())
		.SelectMany(m => m.Descendants.OfType<EntityModel>())
		.Where(em => em.AllFields.OfType<ClassField>().Any(cf => cf.Class is ClassModel c && c.IsOrInherits(this)));

	protected override bool IsValidBase(ComplexModel @base) => @base is ClassModel;

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (ClassModel)newMel;
		if (cpx != n.cpx) yield return Modification.CreatePropertyChange(properties.comparison, cpx, n.cpx);
	}

	public override bool ApplyChanges(Modification modification) =>
		base.ApplyChanges(modification) | modification.Apply(properties.comparison, ref cpx);

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation).AppendProperty(indentation, properties.comparison, cpx);

	public override bool Declares(Enum propertyOrModifier) =>
		propertyOrModifier is properties.comparison ? cpx.HasValue : base.Declares(propertyOrModifier);
}
