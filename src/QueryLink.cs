/*
 * Stores a link together with the target's identity. Equality and hashing use the handle when
 * there is one, and otherwise the identity of the target object.
 */
#nullable enable

namespace Valsadex;

public class QueryLink : LinkBase
{
	public string Identity;

	public QueryLink(Item target)
	{
		Target = target;
		Identity = target?.Identity;
	}

	/// <summary>
	/// Called to resolve a link during deserialization and cloning.
	/// </summary>
	internal QueryLink(StoredItem si)
	{
		Handle = si.Handle;
		Identity = si.Identity;
	}
	internal QueryLink(Handle h)
	{
		Handle = h;
	}

	public override int GetHashCode()
	{
		if (handle is {} h)
			return h.GetHashCode();
		return target?.GetHashCode() ?? 0;
	}

	public override bool Equals(object? obj)
	{
		if (obj is not QueryLink l)
			return false;
		// When either side has no handle, two links are equal only if they point to the same
		// target object.
		if (handle is null || l.handle is null)
			return ReferenceEquals(target, l.target);
		var h = handle;
		var lh = l.handle;
		if (h is null != lh is null)
			return false;
		return h is null || h.Value == lh.Value;
	}

	public new QueryLink Clone() => (QueryLink)base.Clone();

	public override void OnClone(LinkBase clonedFrom)
	{
		base.OnClone(clonedFrom);
		// The base clone does not carry Identity, so it is copied from the source link here.
		Identity = ((QueryLink)clonedFrom).Identity;
	}
}
