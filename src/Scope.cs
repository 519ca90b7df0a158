/*
 * Holds named values for expression evaluation in a chain of scopes. Writes go to this scope,
 * while lookups walk outward through enclosing scopes until a name is found. Keyword values sit
 * beside names under a '$' prefix, and a base-expression getter is kept under a reserved key that
 * dumps skip. RefreshAsync brings stored items up to date for a new transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Valsadex.ExpressionEngine;

namespace Valsadex;

public class Scope
{
    private Scope? outer;
    private readonly Dictionary<string, object> namedValues;
    private const string BaseExpression = "@base";

    public Scope(Scope? outer)
    {
        this.outer = outer;
        namedValues = new();
    }

    public Scope() : this(null) { }

    public string? DumpValues(string delimiter)
    {
        return namedValues?.Where(kv => kv.Key != BaseExpression).Select(kv => $"{kv.Key}: {kv.Value.FormatValue()} ({kv.Value.FormatTypeName()})").Join(delimiter);
    }

    public Scope AddBaseExpressionGetter(Func<(IComplexModel, Str)> getter)
    {
        // Dictionary.Add throws if this scope already holds a getter, so one can be added only
        // once per scope.
        namedValues.Add(BaseExpression, getter);
        return this;
    }

    /// <summary>
    /// Searches outer scopes too, and yields null and false when the key is missing or holds
    /// something other than the getter delegate.
    /// </summary>
    public bool TryGetBaseExpressionGetter(out Func<(IComplexModel, Str)>? getter) =>
        (getter = TryGetNamedValue(BaseExpression, out var f) ? f as Func<(IComplexModel, Str)> : null) is not null;

    public Scope SetNamedValue(string name, object value)
    {
        // Only names that pass IsValidIdentifier are accepted. An existing entry in this scope is
        // overwritten, and one in an outer scope is shadowed rather than changed.
        if (!name.IsValidIdentifier())
            throw new ArgumentException("not a valid identifier", name);
        namedValues[name] = value;
        return this;
    }

    public Scope SetKeywordValue(string keyword, object value)
    {
        namedValues["$" + keyword] = value;
        return this;
    }

    public Scope ClearKeywordValue(string keyword)
    {
        namedValues.Remove("$" + keyword);
        return this;
    }

    public bool TryGetNamedValue(string name, out object value)
    {
        // Searches this scope first and then each outer scope in turn. It returns false only if no
        // scope in the chain has the name.
        if (!namedValues.TryGetValue(name, out value))
            return outer?.TryGetNamedValue(name, out value) ?? false;
        return true;
    }

    /// <summary>
    /// Only Item values in this scope are touched. Deleted items are removed, and items from the
    /// transaction's connection are looked up again and either replaced or, if not found, removed.
    /// Items from other connections and all outer scopes are left as they are.
    /// </summary>
    public async Task<Scope> RefreshAsync(Transaction tx)
    {
        List<string> toRemove = new();
        foreach (var kv in namedValues)
        {
            if (kv.Value is Item item)
            {
                if (item.IsDeleted)
                    toRemove.Add(kv.Key);
                else if (item.Transaction.Connection.MonikerId == tx.Connection.MonikerId)
                {
                    Item? refreshedItem = await Link.To(item)!.LookupItemAsync(tx).NoSync();
                    if (refreshedItem != null)
                        namedValues[kv.Key] = refreshedItem;
                    else
                        toRemove.Add(kv.Key);
                }
            }
        }
        foreach (var s in toRemove)
            namedValues.Remove(s);
        return this;
    }
}
