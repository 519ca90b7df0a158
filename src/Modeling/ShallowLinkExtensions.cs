/*
 * Resolves a link's identity to a model element of type I, either across a whole model or outward
 * from an item through its parents. The private workers return the single match or an exception
 * object instead of throwing. LookupAsync throws that exception, while TryLookupAsync turns it
 * into null. A successful match is cached in link.Target, and LazyTargetAsync returns that cache
 * before searching again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Valsadex.Modeling;
using static Valsadex.Keywords;

namespace Valsadex.Modeling;

public static class ShallowLinkExtensions
{
    /// <summary>
    /// Throws the exception produced by the worker when the lookup does not yield exactly one I.
    /// </summary>
    public static async Task<I> LookupAsync<I>(this ShallowLink<I> link, Model model) where I : class, IModelElement
    {
        var lookup = await link.DoLookupFromModelAsync<I>(model).NoSync();
        return lookup is I result 
            ? result 
            : throw (Exception)lookup!;
    }

    /// <summary>
    /// A returned exception fails the as-cast, so a missing or ambiguous identity gives null.
    /// </summary>
    public static async Task<I?> TryLookupAsync<I>(this ShallowLink<I> link, Model model) where I : class, IModelElement =>
        await link.DoLookupFromModelAsync<I>(model).NoSync() as I;
    
    private static async Task<object?> DoLookupFromModelAsync<I>(this ModelLink link, Model model) where I : class, IModelElement
    {
        // An entity link whose identity is AnyModel.Any is resolved by identity directly, skipping
        // the candidate search.
        if (typeof(I) == typeof(EntityModel) && link.Identity == AnyModel.Any)
        {
            return link.Target = await model.GetAsync<AnyModel>(link.Identity).NoSync();
        }

        var candidates = new List<IModelElement>();
        candidates.AddRange((await model.GetDescendantsAsync<I>().NoSync()).Where(mel => mel.Matches(link.Identity)));

        // When the model itself has matches, referenced models are not searched at all, so local
        // elements shadow referenced ones.
        if (candidates.Any())
        {
            return EvaluateCandidates();
        }

        // if not found, try referenced models
        foreach (var candidate in await model.FindReferencedModelsAsync().NoSync())
        {
            // A referenced model can match by itself, as well as through its descendants.
            if (candidate is I && candidate.Matches(link.Identity))
            {
                candidates.Add(candidate);
            }

            candidates.AddRange((await candidate.GetDescendantsAsync<I>().NoSync()).Where(mel => mel.Matches(link.Identity)));
        }
        
        return EvaluateCandidates();

        // Clears link.Target on failure, so a stale cached target never survives a failed lookup.
        object? EvaluateCandidates()
        {
            using var enumerator = candidates.GetEnumerator();

            if (!enumerator.MoveNext())
            {
                link.Target = null;
                return new KeyNotFoundException($"Could not resolve '{link.Identity}' as a(n) {typeof(I).TryGetClassifier()?.ToString() ?? "model element"} in the scope of {model}."); 
            }

            var result = (I)enumerator.Current;
            // Two or more matches are reported with all their full names rather than picking one.
            if (enumerator.MoveNext())
            {
                link.Target = null;
                return new AmbiguousMatchException($"'{link.Identity}' is ambiguous in the scope of {model}. " +
                                                   $"Candidates are: {string.Join(", ", candidates.Select(i => i.FullName))}.");   
            }

            return link.Target = result;
        }
    }

    /// <summary>
    /// Throws when resolution fails in the item's scope or in any of its ancestors.
    /// </summary>
    public static async Task<I> LookupAsync<I>(this ShallowLink<I> link, Item modelItem) where I : class, IModelElement
    {
        var lookup = await link.DoLookupFromModelItemAsync<I>(modelItem).NoSync();
        return lookup is I result
            ? result
            : throw (Exception)lookup!;
    }

    /// <summary>
    /// With allowSelf, avoid becomes modelItem.Transaction.Items instead of null, so the default of
    /// excluding the starting item does not apply.
    /// </summary>
    public static async Task<I?> TryLookupAsync<I>(this ShallowLink<I> link, Item modelItem, bool allowSelf = false) where I : class, IModelElement =>
        await link.DoLookupFromModelItemAsync<I>(modelItem, allowSelf ? modelItem.Transaction.Items : null).NoSync() as I;
    
    private static async Task<object?> DoLookupFromModelItemAsync<I>(this ModelLink link, Item scope, Item? avoid = null) where I : class, IModelElement
    {
        // A null scope means the parent chain is exhausted, so the result is not found.
        if (scope is null)
        {
            return new KeyNotFoundException($"{link}");
        }

        // avoid keeps the starting item through the recursion, so the item never resolves to
        // itself from any ancestor.
        avoid ??= scope;
        
        // At model level the whole-model search runs. A result equal to avoid is reported as a
        // self-reference.
        if (scope is Model model)
        {
            return await link.DoLookupFromModelAsync<I>(model).NoSync() is var found && found != avoid  
                ? found 
                : new AmbiguousMatchException($"'{link.Identity}' looks up itself in {scope}.");
        }

        // Elements and containers supply descendants. Any other item yields an empty sequence and
        // falls through to its parent.
        link.Target = null;
        var descendants = await (scope is IModelElement element ? element.GetDescendantsAsync<I>() 
                            : scope is Container con ? con.GetDescendantsAsync<I>() : Task.FromResult(Array.Empty<I>().AsEnumerable())).NoSync();

        var candidates = descendants.Where(i => (object)i != avoid).OfType<IModelElement>().Where(mel => mel.Matches(link.Identity));

        using var enumerator = candidates.GetEnumerator();

        // If nothing matches here, the search moves to the parent. For example, with no match in a
        // container but one in its parent, that match is cached and returned.
        if (!enumerator.MoveNext())
        {
            return await link.DoLookupFromModelItemAsync<I>(scope.Parent, avoid).NoSync() is var inParent && inParent is not Exception ? link.Target = (I)inParent : inParent;
        }

        var result = (I)enumerator.Current;
        if (enumerator.MoveNext())
        {
            return new AmbiguousMatchException($"'{link.Identity}' is ambiguous in the scope of {scope}. " + 
                                               $"Candidates are: {string.Join(", ", candidates.Select(i => i.FullName))}.");
        }

        return link.Target = result;
    }

    /// <summary>
    /// Uses the cached target when present. Otherwise it performs a full lookup, which throws on
    /// failure.
    /// </summary>
    public static Task<I?> LazyTargetAsync<I>(this ShallowLink<I> link, Model model) where I : class, IModelElement =>
        link.Target?.AsCompletedTask() ?? link.LookupAsync(model);
    
    public static Task<I?> LazyTargetAsync<I>(this ShallowLink<I> link, Item modelItem) where I : class, IModelElement=>
        link.Target?.AsCompletedTask() ?? link.LookupAsync(modelItem);    
}
