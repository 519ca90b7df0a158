namespace Valsadex;

/// <summary>
/// Marks a <see cref="Storage"/> that has a single reach (no accounts to tell apart),
/// so that a <see cref="Moniker"/> on it is located by the storage name alone.
/// </summary>
public interface ISingleReachStorage
{
}
