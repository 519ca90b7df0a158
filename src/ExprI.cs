using System.Text;

namespace Valsadex;

/// <summary>The source text of a model expression with an optional instruction (<c>constraint:</c>, <c>invariant:</c>, <c>guard:</c>,
/// <c>proposal:</c> ...): <c>&lt;body&gt; ~ &lt;instruction&gt;</c>. The body is the condition; the instruction, if any, is an expression
/// whose value is the message to show when the condition is not met. A default <see cref="ExprI"/> has no body.</summary>
public struct ExprI : IEquatable<ExprI>, ICustomSerializable
{
	/// <summary>Separates the body from the instruction.</summary>
	public const char InstructionSeparator = '~';

	Str[] lines;
	Str src, body, instruction;

	/// <summary>Creates an expression from its source lines; <c>null</c> or no lines give an expression without body.</summary>
	public ExprI(Str[] lines)
	{
		this.lines = lines is { Length: > 0 } ? lines : null;
		(src, body, instruction) = Parse(this.lines);
	}

	static (Str src, Str body, Str instruction) Parse(Str[] lines)
	{
		var src = Expr.Join(lines);
		if (src.IsNull)
			return (src, Str.Null, Str.Null);
		var text = (string)src;
		var i = text.IndexOf(InstructionSeparator);
		return i < 0 ? (src, src, Str.Null)
			: (src, new Str(text, 0, i).Trim(), new Str(text, i + 1, text.Length - i - 1).Trim());
	}

	/// <summary>The whole source text: body and instruction.</summary>
	public Str Src => src;

	/// <summary>The condition part, before the <see cref="InstructionSeparator"/>.</summary>
	public Str Body => body;

	/// <summary>The instruction part, after the <see cref="InstructionSeparator"/>, or <see cref="Str.Null"/>.</summary>
	public Str Instruction => instruction;

	/// <summary>Whether there is an expression, i.e. the body is not empty or white space.</summary>
	public bool HasBody => !body.IsNullOrWhitespace;

	/// <summary>Whether an instruction is given.</summary>
	public bool HasInstruction => !instruction.IsNullOrWhitespace;

	/// <summary>The source lines.</summary>
	public IEnumerable<Str> Lines => lines ?? Array.Empty<Str>();

	public bool Equals(ExprI other) => (string)src == (string)other.src;

	public override bool Equals(object obj) => obj is ExprI other && Equals(other);

	public override int GetHashCode() => ((string)src)?.GetHashCode() ?? 0;

	public override string ToString() => (string)src ?? string.Empty;

	public static bool operator ==(ExprI a, ExprI b) => a.Equals(b);

	public static bool operator !=(ExprI a, ExprI b) => !a.Equals(b);

	public static implicit operator ExprI(Str s) => new(Expr.SplitLines(s));

	public static implicit operator Str(ExprI e) => e.body;

	public static implicit operator bool(ExprI e) => e.HasBody;

	string ICustomSerializable.OnSerialize() => lines is null ? null : Serializer.Serialize((string)src);

	void ICustomSerializable.OnDeserialize(string serialization)
	{
		lines = Expr.SplitLines(string.IsNullOrWhiteSpace(serialization) ? null : (string)Serializer.Deserialize(typeof(string), serialization));
		(src, body, instruction) = Parse(lines);
	}
}
