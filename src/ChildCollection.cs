/*
 * Presents a parent item's children of type C as a collection that looks up the parent lazily
 * through the stored delegate. Every lookup or add blocks on the parent's matching asynchronous
 * call. The non-generic IChildCollection members cast between Item and C and forward to the typed
 * members.
 */
using System;
using static Valsadex.Serializer;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Valsadex;


[Exclude]
[DebuggerDisplay("")]
public struct ChildCollection<C> : IChildCollection<C>, IChildCollection, IEnumerable<C> where C : Item
{
	private readonly Func<Item> getParent;
	private readonly StorableType[] childTypes;

	/// <summary>
	/// A default-constructed struct has no delegate; enumeration checks this and yields nothing
	/// instead of calling Parent.
	/// </summary>
	public bool IsValid => getParent != null;

	public Item Parent => getParent();

	public StorableType[] ChildTypes => childTypes;

	public ChildCollection(Func<Item> getParent, params StorableType[] childTypes)
	{
		this.getParent = getParent;
		this.childTypes = childTypes;
	}

	public IEnumerator<C> GetEnumerator()
		=> !IsValid? Enumerable.Empty<C>().GetEnumerator() : Parent.FindItemsAsync<C>(".*", 1).Await().GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	public C this[string identity] => Find(identity);

	public C Add(C child) => Parent.AddAsync(child).Await();
	public void Add(params C[] children) => Parent.AddAsync(children).Await();

	public C Find(string identity) => Parent.FindAsync<C>(identity).Await();

	public C Get(string identity) => Parent.GetAsync<C>(identity).Await();

	Item IChildCollection.this[string identity] => Find(identity);
	public Item Add(Item child) => Add((C)child);
	/// <summary>
	/// Cast&lt;C&gt; throws InvalidCastException if any element is not a C, before anything is
	/// added.
	/// </summary>
	public void Add(params Item[] children) => Add(children.Cast<C>().ToArray());
	Item IChildCollection.Find(string identity) => Find(identity);
	Item IChildCollection.Get(string identity) => Get(identity);
}
