using System.Text;
using static Valsadex.Keywords;

namespace Valsadex;

/// <summary>The model of a step (primitive <c>step</c>): a member of an entity that its behaviour executes. A step waits until
/// its <see cref="Callable.Guard"/> holds and its <see cref="Entry"/> time has come, executes its <see cref="Behaviour"/> and
/// completes when <see cref="Success"/> holds.</summary>
public class StepModel : Callable
{
	Expr? enx, bhx;
	ExprI? scx;
	bool? ae, ac;

	public override string ToString() => $"{primitives.step} {Name}";

	public override StepModel Fallback => base.Fallback as StepModel;

	/// <summary>The body of the step: its behaviour, or <c>true</c> (nothing to do) when it has none, so that only a step that is
	/// declared <c>abstract</c> is abstract.</summary>
	protected override Expr Expr => BehaviourExpression.HasBody ? BehaviourExpression : (Expr)BooleanField.True;

	/// <summary>Property <c>entry</c>: the moment (an expression) at which the step may be entered.</summary>
	public Expr Entry { get => enx ?? Fallback?.Entry ?? Str.Null; set => enx = value; }

	/// <summary>Property <c>success</c>: the condition under which the executed step completes.</summary>
	public ExprI Success { get => scx ?? Fallback?.Success ?? Str.Null; set => scx = value; }

	/// <summary>Property <c>behaviour</c>: the behaviour expression, parsed into <see cref="Behaviour"/>.</summary>
	public Expr BehaviourExpression { get => bhx ?? Fallback?.BehaviourExpression ?? Str.Null; set => bhx = value; }

	/// <summary>The parsed <see cref="BehaviourExpression"/> (the fallback's if this step declares none), or <c>null</c>.</summary>
	public BehaviourModel Behaviour => FindAsync<BehaviourModel>().Await() ?? Fallback?.Behaviour;

	/// <summary>Modifier <c>autoexecute</c>: execute as soon as entered.</summary>
	public bool AutoExecute { get => ae ?? Fallback?.AutoExecute ?? false; set => ae = value ? true : null; }

	/// <summary>Modifier <c>autocommit</c>: commit when the step completes.</summary>
	public bool AutoCommit { get => ac ?? Fallback?.AutoCommit ?? false; set => ac = value ? true : null; }

	public override async Task OnEndParsingAsync()
	{
		await base.OnEndParsingAsync().NoSync();
		await BehaviourModel.ParseAsync(bhx ?? Str.Null, step: this, entity: FindAncestor<EntityModel>()).NoSync();
	}

	protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
	{
		await base.OnCollectIssuesAsync(issues).NoSync();
		if (Parent is not EntityModel && !(Parent is Modification m && m.Target is EntityModel))
			issues.Err($"Cannot declare a {primitives.step} under {Parent}.", this);
	}

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (StepModel)newMel;
		if (ae != n.ae) yield return Modification.CreateModifierChange(modifiers.autoexecute, ae, n.ae);
		if (ac != n.ac) yield return Modification.CreateModifierChange(modifiers.autocommit, ac, n.ac);
		if (enx != n.enx) yield return Modification.CreatePropertyChange(properties.entry, enx, n.enx);
		if (scx != n.scx) yield return Modification.CreatePropertyChange(properties.success, scx, n.scx);
		if (bhx != n.bhx) yield return Modification.CreatePropertyChange(properties.behaviour, bhx, n.bhx);
	}

	public override bool ApplyChanges(Modification modification) =>
		base.ApplyChanges(modification)
		| modification.Apply(modifiers.autoexecute, ref ae)
		| modification.Apply(modifiers.autocommit, ref ac)
		| modification.Apply(properties.entry, ref enx)
		| modification.Apply(properties.success, ref scx)
		| modification.Apply(properties.behaviour, ref bhx);

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation)
			.AppendModifier(indentation, modifiers.autoexecute, ae)
			.AppendModifier(indentation, modifiers.autocommit, ac)
			.AppendProperty(indentation, properties.entry, enx)
			.AppendProperty(indentation, properties.success, scx)
			.AppendProperty(indentation, properties.behaviour, bhx);

	public override bool Declares(Enum propertyOrModifier) => propertyOrModifier switch
	{
		modifiers.autoexecute => ae == true,
		modifiers.autocommit => ac == true,
		properties.entry => enx.HasValue,
		properties.success => scx.HasValue,
		properties.behaviour => bhx.HasValue,
		_ => base.Declares(propertyOrModifier)
	};
}
