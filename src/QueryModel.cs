using System.Text;
using Valsadex.Modeling;
using static Valsadex.Keywords;
using static Valsadex.Serializer;

namespace Valsadex;

/// <summary>The model of a query (primitive <c>query</c>): a member of an entity that selects descendants of the entity whose
/// type is one of <see cref="Entities"/>, up to <see cref="Depth"/> levels deep, that satisfy <see cref="Filter"/>, ordered by
/// <see cref="OrderBy"/>.</summary>
public class QueryModel : ModelItem, IMemberModel
{
	[Exclude] QueryModel fb;
	ShallowLink<QueryModel> bp;
	string or;
	bool? a, s, prv, dsc;
	Expr? ens, fx, obx;
	uint? d;

	public override string ToString() => $"{primitives.query} {Name}";

	public override QueryModel Fallback => IsCaching ? fb : this.GetFallbackMemberAsync().Await();

	public ModelLink Base { get => bp; set { bp = (ShallowLink<QueryModel>)value; fb = null; } }

	public string Override { get => or; set { or = value; fb = null; } }

	public bool Abstract { get => a == true; set => a = value ? true : null; }

	public bool Sealed { get => s == true; set => s = value ? true : null; }

	public bool Private { get => prv == true; set => prv = value ? true : null; }

	/// <summary>Property <c>entities</c>: an expression giving the entity model(s) to select.</summary>
	public Str Entities { get => ens.HasValue ? ens.Value.Body : Fallback?.Entities ?? Str.Null; set => ens = (Expr)value; }

	/// <summary>Property <c>depth</c>: how many levels below the owner to search; 0 means all levels (the default).</summary>
	public uint Depth { get => d ?? Fallback?.Depth ?? 0; set => d = value; }

	/// <summary>Property <c>filter</c>: a condition an entity must meet to be selected.</summary>
	public Expr Filter { get => fx ?? Fallback?.Filter ?? Str.Null; set => fx = value; }

	/// <summary>Property <c>orderby</c>: the expression to order the selected entities by.</summary>
	public Expr OrderBy { get => obx ?? Fallback?.OrderBy ?? Str.Null; set => obx = value; }

	/// <summary>Modifier <c>descending</c>.</summary>
	public bool Descending { get => dsc ?? Fallback?.Descending ?? false; set => dsc = value ? true : null; }

	public override string[] DiagramHint => (Fallback?.DiagramHint).Chain(dhx)?.ToArray();

	protected internal override async Task OnReadAsync()
	{
		await base.OnReadAsync().NoSync();
		if (IsCaching)
			fb = await this.GetFallbackMemberAsync().NoSync();
	}

	protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
	{
		await base.OnCollectIssuesAsync(issues).NoSync();
		await this.CollectIssuesAsync(issues).NoSync();
		if (Parent is not EntityModel && !(Parent is Modification m && m.Target is EntityModel))
			issues.Err($"Cannot declare a {primitives.query} under {Parent}.", this);
		if (!Abstract && Entities.IsNullOrWhitespace)
			issues.Err($"Must specify {properties.entities}.", this, properties.entities.ToString());
	}

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (QueryModel)newMel;
		if (a != n.a) yield return Modification.CreateModifierChange(modifiers.@abstract, a, n.a);
		if (s != n.s) yield return Modification.CreateModifierChange(modifiers.@sealed, s, n.s);
		if (prv != n.prv) yield return Modification.CreateModifierChange(modifiers.@private, prv, n.prv);
		if (dsc != n.dsc) yield return Modification.CreateModifierChange(modifiers.descending, dsc, n.dsc);
		if (bp != n.bp) yield return Modification.CreatePropertyChange(properties.@base, bp, n.bp);
		if (or != n.or) yield return Modification.CreatePropertyChange(properties.@override, or, n.or);
		if (ens != n.ens) yield return Modification.CreatePropertyChange(properties.entities, ens, n.ens);
		if (d != n.d) yield return Modification.CreatePropertyChange(properties.depth, d, n.d);
		if (fx != n.fx) yield return Modification.CreatePropertyChange(properties.filter, fx, n.fx);
		if (obx != n.obx) yield return Modification.CreatePropertyChange(properties.orderby, obx, n.obx);
	}

	public override bool ApplyChanges(Modification modification) =>
		base.ApplyChanges(modification)
		| modification.Apply(modifiers.@abstract, ref a)
		| modification.Apply(modifiers.@sealed, ref s)
		| modification.Apply(modifiers.@private, ref prv)
		| modification.Apply(modifiers.descending, ref dsc)
		| modification.Apply(properties.@base, ref bp)
		| modification.Apply(properties.@override, ref or)
		| modification.Apply(properties.entities, ref ens)
		| modification.Apply(properties.depth, ref d)
		| modification.Apply(properties.filter, ref fx)
		| modification.Apply(properties.orderby, ref obx);

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation)
			.AppendModifier(indentation, modifiers.@abstract, a)
			.AppendModifier(indentation, modifiers.@sealed, s)
			.AppendModifier(indentation, modifiers.@private, prv)
			.AppendModifier(indentation, modifiers.descending, dsc)
			.AppendProperty(indentation, properties.@base, bp)
			.AppendProperty(indentation, properties.@override, or)
			.AppendProperty(indentation, properties.entities, ens)
			.AppendProperty(indentation, properties.depth, d)
			.AppendProperty(indentation, properties.filter, fx)
			.AppendProperty(indentation, properties.orderby, obx);

	public override bool Declares(Enum propertyOrModifier) => propertyOrModifier switch
	{
		modifiers.@abstract => a == true,
		modifiers.@sealed => s == true,
		modifiers.@private => prv == true,
		modifiers.descending => dsc == true,
		properties.@base => bp is not null,
		properties.@override => or is not null,
		properties.entities => ens.HasValue,
		properties.depth => d.HasValue,
		properties.filter => fx.HasValue,
		properties.orderby => obx.HasValue,
		_ => base.Declares(propertyOrModifier)
	};
}
