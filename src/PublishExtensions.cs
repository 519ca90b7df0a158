/*
 * Publishes a connection's content for its single site model. Within a transaction it requires
 * exactly one SiteModel with a valid web-folder origin, asks the caller for a stream for that
 * model and writes the connection into it. GetFingerprint fingerprints a string by passing its
 * UTF-8 bytes as a stream to the stream overload.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valsadex;

public static partial class PublishExtensions
{
    /// <summary>
    /// Makes a transaction copy to the stream created for the single site model.
    /// </summary>
    public static async Task<Stream> PublishSiteAsync(this Connection connection, Func<SiteModel, Stream> createStream)
    {

        using var tx = await connection.CreateTransactionAsync().NoSync();
        var models = await tx.Items.FindItemsAsync<SiteModel>(".*", 0).NoSync();
        if (models.Count() != 1) throw new ArgumentException("Exactly one site model can be published");
        var model = models.GetSingle();
        if (!model.Origin!.IsValidWebFolder())
            throw new ArgumentException($"{model}.origin must be a folder on the web " +
                $"(without the protocol prefix). '{model.Origin}' is not.");
        var stream = createStream(model);
        await connection.WriteAsync(stream).NoSync();
        // The stream is returned without being disposed, so the caller owns it.
        return stream;
    }

    public static string GetFingerprint(this string text)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        return stream.GetFingerprint();
    }
}
