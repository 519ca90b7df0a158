using System;

namespace Valsadex;

/// <summary>
/// Represents the interface for managing caching operations with timestamps stored.
/// </summary>
public interface IQueryCache
{     
    /// <summary>
    /// Entries are keyed by the parameters string. The production ticks and the last touch time are
    /// what the two delete strategies below can weigh.
    /// </summary>
    void Save(string parameters, long productionTicks, byte[] result);
    void Touch(string parameters);
    bool Exists(string parameters);
    bool TryLoad(string parameters, out long productionTicks, out DateTimeOffset touched, out byte[] result);
    long GetSizeInKiloBytes();
    void DeleteOldest();
    void DeleteLeastProductionTimeAdjustedRecent();
}
