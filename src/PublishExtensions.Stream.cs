using System.Security.Cryptography;

namespace Valsadex;

public static partial class PublishExtensions
{
    /// <summary>Returns the fingerprint of the rest of the <paramref name="stream"/> (from its current position): the base-64
    /// SHA-256 hash of its bytes.</summary>
    public static string GetFingerprint(this Stream stream) => Convert.ToBase64String(SHA256.HashData(stream));
}
