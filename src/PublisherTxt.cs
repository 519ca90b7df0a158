/*
 * Holds a publisher's origin, timestamp and a fingerprint of origin, email and ISO-8601 timestamp
 * joined by '|'.
 */
using static Valsadex.Serializer;

namespace Valsadex;

public record struct PublisherTxt(string Origin, DateTimeOffset Timestamp, string Fingerprint)
{
	public const string Filename = "valsadex-publisher.txt";

	public PublisherTxt(string origin, string email, DateTimeOffset timestamp)
		: this(origin,  timestamp, PublishExtensions.GetFingerprint(string.Join('|',origin,email,$"{timestamp:o}")))
	{}

	public readonly void SerializeToFile(string? path = null) => Serializer.SerializeToFile(this, Filename, path);

	public static bool IsEmailValid(string email, Stream stream)
	{
		var pt = Serializer.Deserialize<PublisherTxt>(stream);
		// Rebuilds the fingerprint from the stored origin and timestamp with the given email; a
		// match means the email is the one used.
		var hash = new PublisherTxt(pt.Origin, email, pt.Timestamp);
		return pt.Fingerprint == hash.Fingerprint;
	}

}
