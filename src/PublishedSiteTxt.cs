/*
 * Descriptor of a published site holding its name, origin, version, publication time and content
 * fingerprint. It is serialized to a file named after the site and version, and read back from a
 * stream to compare fingerprints.
 */
namespace Valsadex;

public record struct PublishedSiteTxt(string SiteName, string Origin, SemanticVersion Version, DateTimeOffset Timestamp, string Fingerprint)
{
    public PublishedSiteTxt(SiteModel site, DateTimeOffset timestamp, string fingerprint)
        : this(site.Name, site.Origin!, site.Version!, timestamp, fingerprint)
    {
    }

    /// <summary>
    /// For a site named Shop whose Version prints as 1.2.0 this gives
    /// Shop.v1.2.0.valsadex-site.txt.
    /// </summary>
    public readonly string Filename => $"{SiteName}.v{Version}.valsadex-site.txt";

    public readonly void SerializeToFile(string? path = null) => Serializer.SerializeToFile(this, Filename, path);

    /// <summary>
    /// Leaves Timestamp at its default and Fingerprint empty.
    /// </summary>
    public PublishedSiteTxt(SiteModel site)
        : this(site.Name, site.Origin!, site.Version!, default, string.Empty)
    {
    }

    public static bool IsFingerprintValid(string fingerprint, Stream stream) => Serializer.Deserialize<PublishedSiteTxt>(stream).Fingerprint == fingerprint; 
}
