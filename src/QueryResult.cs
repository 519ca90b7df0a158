using System.Runtime.CompilerServices;
using static Valsadex.Serializer;

namespace Valsadex;

/// <summary>
/// A serializable class encapsulating a query response.
/// </summary>
public class QueryResult
{
    /// <summary>
    /// Query identity and management info.
    /// </summary>
    public TimedMruItem Mru;
    
    /// <summary>
    /// Array of stored item "handle@tx" matches.
    /// </summary>
    public Handle[] Handles;

    public QueryResult()
    {
        Mru = new TimedMruItem();
    }
    
    /// <summary>
    /// Notifies the caching MRU of this result access.
    /// </summary>
    public void Touch() => Mru.Touch();

    public override string ToString() => Serializer.Serialize(this);
}

public struct QueryUpdate
{
    public readonly Operations Operation;
    public readonly QueryLink Link;

    public QueryUpdate(Operations operation, QueryLink link)
    {
        Operation = operation;
        Link = link;
    }
    public enum Operations
    {
        Insert,
        Remove
    }
    public override string ToString() => $"{Operation} {Link}";
}
