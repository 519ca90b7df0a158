using System.Text;

namespace Valsadex;

/// <summary>The source text of a model expression (a field's <c>expression:</c>, <c>default:</c>, <c>readonly:</c>, an action's
/// <c>execution:</c> ...), as written in the model, one or more lines. A default <see cref="Expr"/> has no body.</summary>
public struct Expr : IEquatable<Expr>, ICustomSerializable
{
	Str[] lines;
	Str body;

	/// <summary>Creates an expression from its source lines; <c>null</c> or no lines give an expression without body.</summary>
	public Expr(Str[] lines)
	{
		this.lines = lines is { Length: > 0 } ? lines : null;
		body = Join(this.lines);
	}

	/// <summary>The source lines joined by line breaks, or <see cref="Str.Null"/>.</summary>
	public Str Body => body;

	/// <summary>Whether there is an expression, i.e. the body is not empty or white space.</summary>
	public bool HasBody => !body.IsNullOrWhitespace;

	/// <summary>The source lines.</summary>
	public IEnumerable<Str> Lines => lines ?? Array.Empty<Str>();

	internal static Str Join(Str[] lines) => lines is null ? Str.Null
		: lines.Length == 1 ? lines[0]
		: new Str(string.Join("\n", lines.Select(l => (string)l)));

	/// <summary>The lines of <paramref name="text"/>: the text itself when it has no line break; <c>null</c> for <see cref="Str.Null"/>.</summary>
	internal static Str[] SplitLines(Str text) => text.IsNull ? null
		: ((string)text).Contains('\n') ? ((string)text).Split('\n').Select(l => (Str)l).ToArray()
		: new[] { text };

	public bool Equals(Expr other) => (string)body == (string)other.body;

	public override bool Equals(object obj) => obj is Expr other && Equals(other);

	public override int GetHashCode() => ((string)body)?.GetHashCode() ?? 0;

	public override string ToString() => (string)body ?? string.Empty;

	public static bool operator ==(Expr a, Expr b) => a.Equals(b);

	public static bool operator !=(Expr a, Expr b) => !a.Equals(b);

	public static implicit operator Expr(Str s) => new(SplitLines(s));

	public static implicit operator Str(Expr e) => e.body;

	public static implicit operator bool(Expr e) => e.HasBody;

	string ICustomSerializable.OnSerialize() => lines is null ? null : Serializer.Serialize((string)body);

	void ICustomSerializable.OnDeserialize(string serialization)
	{
		lines = SplitLines(string.IsNullOrWhiteSpace(serialization) ? null : (string)Serializer.Deserialize(typeof(string), serialization));
		body = Join(lines);
	}
}
