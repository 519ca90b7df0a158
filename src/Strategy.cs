namespace Valsadex;

/// <summary>
/// Search strategies, passed as the depth of <see cref="Item.FindItemsAsync(string, uint, StorableType[])"/>.
/// </summary>
public static class Strategy
{
    /// <summary>Searches all levels below an item.</summary>
    public const uint Deep = uint.MaxValue;
}
