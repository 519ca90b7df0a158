/*
 * Decides whether the connected user holds a set of permissions on a container, by checking the
 * container's textual permission expressions against the user's active profiles, and also reports
 * whether the answer may be cached. Container keeps the expressions and passes null to the
 * extension method, so the container-local list is used and caching stays possible. An expression
 * may start with "not", may carry an " if " condition evaluated on the container or on self, and
 * may use "as" to require that an evaluated item is the connected user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

#nullable enable

namespace Valsadex
{
	/// <exclude/>
	public static class ContainerImplementation
	{
		/// <summary>
		/// Any permission that no expression targets counts as granted, because this full set is
		/// reduced only by the targeted bits.
		/// </summary>
		const Permissions UnmodifiablePermissions = Permissions.All;

		/// <exclude/>
		public static async Task<(bool, bool)> EvaluatePermissionExpressionsAsync
			(this IContainer container, Permissions permissions, Item self, List<PermissionExpression>? expressions = null)
		{
			Permissions securedByExpressions = 0;
			Permissions allowedByExpressions = 0;
			User connectedUser = container.Transaction.Connection.User;
			var profiles = container.Transaction.Connection.activeProfiles;
			// Caching is possible only for an as-read container whose own expressions are used,
			// not a list passed in by the caller.
			bool mayCache = container.IsAsRead && expressions == null;

			// When not a recalculation, ...
			if (expressions == null)
				expressions = container.PermissionExpressions; // ... use container-local expressions.

			if (expressions is not null)
			{
				foreach (var e in expressions)
				{
					securedByExpressions      |= e.Targets;
				}
				// When no expression targets any requested permission, the request is granted at
				// once and may be cached.
				if ((securedByExpressions & permissions) == 0 ) 
				{
					return (true, true);
				}
				foreach (var pe in expressions)
				{
					if (pe.Expression != null && (pe.Targets & permissions) != 0)
					{
						string t = pe.Expression.Trim();
						bool negate = t.StartsWith("not ");

						if (negate)
							t = t[("not ".Length)..].TrimStart();

						Item? qualifier;
						// A false or unresolvable condition ends the whole evaluation with (false,
						// false), even if other expressions would grant. Read-targeted expressions
						// may not use a condition.
						if (t.Contains(" if "))
						{
							if ((pe.Targets & Permissions.Read) != 0)
							{
								throw new ArgumentException($"'An if-clause is not valid in '{pe}'.");
							}

							mayCache = false;

							// self-clause?
							var parts = t.Split(new string[] { " if " }, 2, StringSplitOptions.None);
							// For example, "self.Owner" is evaluated as "Owner" on self; any other
							// test is evaluated on the container.
							var (i, x) = GetTest(parts[1].Trim());
							qualifier = i;

							if (qualifier == null || !(bool)await qualifier.EvaluateAsync(x).NoSync())
							{
								return (false,false);
							}
							t = parts[0].Trim();
						}

						if (t.Contains("as "))
						{
							var parts = t.Split(new string[] { "as " }, 2, StringSplitOptions.None);
							var (who, x) = GetTest(parts[0].Trim());
							// Caching survives only while the evaluated subject is the container
							// itself rather than self.
							mayCache &= who == container;

							if (who is not null)
							{
								var eval = (Item?)await who.EvaluateAsync(x).NoSync();
								// The user matches by identity, or by an alias that is non-null on
								// both sides and equal.
								bool match = eval != null && (eval.Identity == connectedUser.Identity || (eval.Alias != null && eval.Alias == connectedUser.Alias));
								// With "not", the targets are granted exactly when the user or
								// profile check fails.
								if (negate ^ (match && HasProfile(parts[1].Trim())))
								{
									allowedByExpressions |= pe.Targets;
								}
							}
						}
						else
						{
							if (negate ^ HasProfile(t))
							{
								allowedByExpressions |= pe.Targets;
							}
						}
					}

					(Item?, string) GetTest(string expr)
					{
						if (expr.StartsWith("self."))
						{
							if ((pe.Targets & (Permissions.Create | Permissions.Read)) != 0)
								throw new ArgumentException($"'self' is not valid in '{pe}'.");

							return (self, expr[("self".Length + 1)..]);
						}
						else
						{
							return (container as Item, expr);
						}
					}
				}
			}

			// Example: Read|Write is requested and one expression targets Write without granting
			// it. (All & ~Write) & (Read|Write) is Read, which differs from the request, so the
			// result is false.
			return (((UnmodifiablePermissions & ~securedByExpressions) | allowedByExpressions) & permissions) == permissions
				? (true, mayCache)
				: (false, mayCache);

			bool HasProfile(string profile)
			{
				var admin = container.Transaction.AdminProfile;

				// "*" matches everyone. "$" stands for the admin profile and matches anyone when
				// no admin profile is set.
				if (profile == "*" || (profile == "$" && admin == null))
					return true;

				if (profiles != null)
				{
					if (profile == "$")
						return admin == null || profiles.Any(p => p.Name == admin);

					foreach (Profile p in profiles)
					{
						if (p.Name == profile)
							return true;
						// A suffix match needs a separator just before the suffix: "x" matches
						// "team-x" or "a.x", but not "tx".
						if (p.Name.EndsWith(profile) && p.Name[p.Name.Length - profile.Length - 1] is '-' or '.' or ':' or '\\')
							return true;
					}
				}

				return false;
			}
		}
	}

	///<summary>
	/// Objects, which will (most often) be branches in the main directory.
	/// <para/>
	/// Can be used/added by other containers.
	/// </summary>
	public partial class Container : NamedItem, IContainer
	{
		HierarchyConstraint? h;
		/// <inheritdoc />
		public virtual HierarchyConstraint? Hierarchy { get => h; set => h = value; }

		List<PermissionExpression>? p;
		/// <inheritdoc />
		public virtual List<PermissionExpression>? PermissionExpressions { get => p; set => p = value; }

		/// <inheritdoc />
		public virtual Task<(bool, bool)> EvaluatePermissionExpressionsAsync(Permissions permissions, Item self) =>
			this.EvaluatePermissionExpressionsAsync(permissions, self, null);

		/// <summary>
		/// False is stored as null, so only an explicit true is kept.
		/// </summary>
		bool? utpc;
		/// <inheritdoc />
		public bool UsesTxPerChild { get => utpc == true; set => utpc = value ? true : null; }

		/// <inheritdoc />
		public bool IsLocked => false;

		/// <inheritdoc />
		[Interactivity(nameof(Strings.Permissions), Importance.@default)]
		public string FormattedPermissions { get => PermissionExpressionExtensions.Format(PermissionExpressions); }

		/// <summary>
		/// The entities below this container, <paramref name="depth"/> levels deep (0: all), that are loaded in its transaction and link to <paramref name="partner"/>.
		/// </summary>
		/// <param name="observation">How the caller observes the values; loaded entities are taken as they are.</param>
		public IEnumerable<Entity> GetLoaded(object observation, uint depth, Entity partner)
			=> Transaction?.GetLoadedItems<Entity>(e => e != partner && this.IsAnscestor(depth == 0 ? uint.MaxValue : depth, e)
				&& (partner == null || e.Links.Any(l => l.LinksTo(partner)))) ?? Enumerable.Empty<Entity>();
	}
}
