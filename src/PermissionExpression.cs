/*
 * Pairs a set of target permissions with an expression string. Instances can be built from a
 * (Permissions, string) tuple through the implicit conversion, and a list of them can be formatted
 * for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valsadex;

public struct PermissionExpression
{
	public const string As = "as";
	public const string Not = "not";
	public const string Self = "self";
	public const string If = "if";
	public const string Parent = nameof(Parent);

	private Permissions t;

	private string e;

	public Permissions Targets
	{
		get => t;
		set => t = value;
	}

	public string Expression
	{
		get => e;
		set => e = value;
	}

	public static implicit operator PermissionExpression((Permissions, string) p)
		=> new()
		   {
			   Targets = p.Item1,
			   Expression = p.Item2
		   };

	public static List<PermissionExpression> List(params PermissionExpression[] expressions) => expressions.ToList();

	public override string ToString() => $"{Targets} - {Expression}";
}

public static class PermissionExpressionExtensions
{
	public static string Format(this List<PermissionExpression> permissionExpressions)
		=> permissionExpressions is null? string.Empty : "[ " + string.Join("; ", permissionExpressions) + " ]";
}
