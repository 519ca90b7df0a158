using System.Text;
using static Valsadex.Keywords;

namespace Valsadex;

/// <summary>The model of an enumeration (classifier <c>enumeration</c>): a set of named options, one per line of <c>options:</c>.
/// Enumeration fields hold one of the options as text.</summary>
public class EnumerationModel : ModelItem, IClassifierModel
{
	string[] opt;
	Expr? rox, hx;

	/// <summary>Property <c>options</c>: the names of the options.</summary>
	public string[] Options { get => opt ?? Array.Empty<string>(); set => opt = value is { Length: > 0 } ? value : null; }

	/// <summary>Property <c>readonly</c>: the default for fields of this enumeration.</summary>
	public Expr ReadOnly { get => rox ?? Str.Null; set => rox = value; }

	/// <summary>Property <c>hidden</c>: the default for fields of this enumeration.</summary>
	public Expr Hidden { get => hx ?? Str.Null; set => hx = value; }

	protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
	{
		await base.OnCollectIssuesAsync(issues).NoSync();
		if (opt is null)
			issues.Warn("Has no options.", this, properties.options.ToString());
		else
		{
			foreach (var option in opt.Where(o => !o.IsValidIdentifier()))
				issues.Err($"'{option}' is not a valid identifier.", this, properties.options.ToString());
			foreach (var option in opt.GroupBy(o => o).Where(g => g.Count() > 1))
				issues.Err($"Option '{option.Key}' is declared more than once.", this, properties.options.ToString());
		}
	}

	public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
	{
		foreach (var change in base.ComputeChanges(newMel))
			yield return change;
		var n = (EnumerationModel)newMel;
		if (!opt.SeqEquals(n.opt)) yield return Modification.CreatePropertyChange(properties.options, opt, n.opt);
		if (rox != n.rox) yield return Modification.CreatePropertyChange(properties.@readonly, rox, n.rox);
		if (hx != n.hx) yield return Modification.CreatePropertyChange(properties.hidden, hx, n.hx);
	}

	public override bool ApplyChanges(Modification modification) =>
		base.ApplyChanges(modification)
		| modification.Apply(properties.options, ref opt)
		| modification.Apply(properties.@readonly, ref rox)
		| modification.Apply(properties.hidden, ref hx);

	public override StringBuilder AppendProperties(StringBuilder sb, string indentation) =>
		base.AppendProperties(sb, indentation)
			.AppendMultilineProperty(indentation, properties.options, opt)
			.AppendProperty(indentation, properties.@readonly, rox)
			.AppendProperty(indentation, properties.hidden, hx);

	public override bool Declares(Enum propertyOrModifier) => propertyOrModifier switch
	{
		properties.options => opt is not null,
		properties.@readonly => rox.HasValue,
		properties.hidden => hx.HasValue,
		_ => base.Declares(propertyOrModifier)
	};
}
