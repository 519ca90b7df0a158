using System.Collections;
using System.Collections.Generic;

namespace Valsadex;

/// <summary>
/// A collection of children of varying types (within predefined limits).
/// </summary>
public interface IChildCollection : IEnumerable
{
    /// <summary>
    /// Non-generic view of a child collection. Every member here works with plain Item, and
    /// ChildTypes lists the storable types the collection accepts.
    /// </summary>
    bool IsValid { get; }
    Item Parent { get; }
    StorableType[] ChildTypes { get; }
    Item this[string identity] { get; }
    Item Add(Item child);
    void Add(params Item[] children);
    Item Find(string identity);
    Item Get(string identity);
}

/// <summary>
/// A collection of typed children.
/// </summary>
/// <typeparam name="C">The type of the children making up this collection.</typeparam>
public interface IChildCollection<C> : IChildCollection, IEnumerable where C : Item
{
    /// <summary>
    /// These typed members hide the Item-based ones, so callers get C without casting. The
    /// Item-based set remains reachable through IChildCollection.
    /// </summary>
    new C this[string identity] { get; }
    new C Add(C child);
    new void Add(params C[] children);
    new C Find(string identity);
    new C Get(string identity);
}
