using System;

namespace Valsadex;

/// <summary>
/// A type or instance of <see cref="IDateEffectiveItem"/> is always effective from a specific moment onwards.
/// Applications may wish to use this differently for instances of the type <see cref="Group"/> and its sub-types from instances of other types.
/// For example, a price instrument such a as a currency pair can change over time, where a previous version can still be associated
/// with transactions from that time, for trade reporting etc.
/// Or a stock could be split into more shares with lower prices: The new version would carry a higher date effectiveness, and its 
/// value and acquisition prices would relate to the new amount of shares.
/// With such an approach, applications can implement type-specific behavior for each of the new version and the superseded version. 
/// For example, the new version could offer the opportunity to dispoe of the older version and convert the sale price to the number and value of new shares/instruments.
/// </summary>
public interface IDateEffectiveItem 
{
    /// <summary>
    /// Whether this Valsadex <see cref="Item"/> has a specific moment in time from which it is effective and supersedes any previous versions.
    /// </summary>
    bool IsDateEffective { get; }
    /// <summary>
    /// The date from which this <see cref="Item"/> is effective and any versions with earlier effectiveness are superseded.
    /// </summary>
    DateTimeOffset EffectiveFrom { get; set; }
}
