using System.IO;

namespace Valsadex;

/// <summary>
/// Wraps resource data in the form of an <see cref="Item"/>.
/// </summary>
public interface IBlob : IItem
{
    /// <summary>
    /// Returns a <see cref="Stream"/> for reading resource data like image or audio data.
    /// </summary>
    Stream BlobContent { get; }
}
