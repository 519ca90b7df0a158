namespace Valsadex;

/// <summary>
/// Marks a <see cref="Storage"/> kept on the local device, so that pinned sites on it are encrypted with the <see cref="Connection.DeviceId"/>.
/// </summary>
public interface ILocalStorage
{
}
