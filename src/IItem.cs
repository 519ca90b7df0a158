using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex;

/// <summary>
/// An interface implemented in <see cref="Item"/>
/// to ensure that certain type members can be called on instances of either type.
/// </summary>
public interface IItem
{
    /// <summary>
    /// The identity of the Item.
    /// </summary>
    string Identity { get; }

    /// <summary>
    /// The <see cref="Transaction"/> representing the current session during which local updates can only be persisted after calling <see cref="Transaction.CommitAsync()"/>.
    /// </summary>
    Transaction Transaction { get; }

    /// <summary>
    /// Whether this is a read-only instance.
    /// </summary>
    bool IsAsRead { get; }

    /// <summary>
    /// An internal handle against which all updates are kept until committing an 
    /// <see cref="Transaction"/>
    /// </summary>
    Handle Handle { get; }

    /// <summary>
    /// The Item directly above this one. FindAncestor and GetAncestor walk the chain that starts
    /// here.
    /// </summary>
    Item Parent { get; }

    /// <summary>
    /// Returns one ancestor Item in this Item's parent chain of the provided type, if such an Item exists.
    /// </summary>
    /// <typeparam name="T">The type of the Item to find among its ancestors.</typeparam>
    /// <param name="predicate">An optional condition the ancestor must meet.</param>
    /// <returns>An Item parent of this Item with the provided type or <c>null</c> if none exists.</returns>
    T FindAncestor<T>(Predicate<T> predicate = null) where T : class, IItem; 

    /// <summary>
    /// Takes the same optional predicate and the same constraint as FindAncestor: T must be a
    /// reference type implementing IItem.
    /// </summary>
    T GetAncestor<T>(Predicate<T> predicate = null) where T : class, IItem;

    /// <summary>
    /// Loads or identifies child <see cref="Item"/>, including the use of search parameters.
    /// This function can perform recursive searches up to a specified depth.
    /// It allows for the retrieval of items based on their type and a pattern to match the item's identity.
    /// </summary>
    /// <param name="identityPattern">the regular expression for retrieving or filtering children items, where all matching items are returned</param>
    /// <param name="depth">An optional parameter specifying the number of levels to include for recursive searching,
    /// defaulting to 1</param>
    Task<IEnumerable<T>> FindItemsAsync<T>(string identityPattern = ".*", uint depth = 1, StorableType[] itemTypes = null) where T : Item;

    /// <summary>
    /// Extended form of Identity. GetUrl places it after the connection moniker and a double colon.
    /// </summary>
    string GetExtendedIdentity();

    /// <summary>
    /// Whether this Item was synthesized. IsChildSynthesisNeeded separately tells whether its
    /// children still need synthesizing.
    /// </summary>
    bool IsSynthesized { get; }

    bool IsChildSynthesisNeeded { get; }
}
