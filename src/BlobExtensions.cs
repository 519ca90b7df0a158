/*
 * Stores, deletes and reads binary content attached to an IBlob, in a storage file whose name
 * comes from the blob's handle. Saving wraps the upload stream with Pack and reading wraps the
 * download stream with DePack, both given BlobIv. As a result, content written by SaveBlobAsync is
 * what OpenBlobForDownloadAsync and GetBlobBytesAsync read back.
 */
namespace Valsadex;

public static class BlobExtensions
{
    const uint BlobIv = 233;

    static string Filename(this IBlob blob)
        => Storage.BlobFilename(blob.Handle);

    internal static async Task SaveBlobAsync(this Transaction tx, IBlob blob)
    {
        // Content that is a Stream gets uploaded; any other content, including null, deletes the
        // stored file instead.
        if (blob.BlobContent is Stream source)
        {
            await using Stream? fs = await tx.Connection.storage.OpenBlobForUploadAsync(Filename(blob)).NoSync();
            // The packing stream is declared inside this block, so it is disposed before the
            // upload stream fs, which is disposed at the end of the outer block.
            if (fs != null)
            {
                using Stream? ds = tx.Connection.Pack(BlobIv, fs);
                await source.CopyToAsync(ds).NoSync();
            }

            // The source is disposed even when no upload stream could be opened.
            source.Dispose();
        }
        else
            await tx.Connection.storage.TryDeleteBlobAsync(Filename(blob)).NoSync();
    }

    internal static void DisposeBlobContent(this IBlob blob)
    {
        blob.BlobContent?.Dispose();
    }

    internal static Task DeleteBlobAsync(this Transaction tx, IBlob blob)
        => tx.Connection.storage.TryDeleteBlobAsync(Filename(blob));

    public static void UpdateBlob(this IBlob blob)
        => blob.Transaction.UpdateBlob(blob);

    public static void DeleteBlob(this IBlob blob)
        => blob.Transaction.DeleteBlob(blob);

    public static Task<bool> BlobExistsAsync(this IBlob blob)
        => blob.Transaction.Connection.storage.ExistsBlobAsync(Filename(blob));

    public static async Task<Stream> OpenBlobForDownloadAsync(this IBlob blob)
    {
        Stream? ds = await blob.Transaction.Connection.storage.TryOpenBlobForDownloadAsync(Filename(blob)).NoSync();
        return ds == null ? null : blob.Transaction.Connection.DePack(ds, BlobIv);
    }

    public static async Task<byte[]> GetBlobBytesAsync(this IBlob blob)
    {
        using Stream? ds = await blob.OpenBlobForDownloadAsync().NoSync();
        if (ds == null)
            return null;

        using var ms = new MemoryStream();
        await ds.CopyToAsync(ms).NoSync();
        return ms.ToArray();
    }
}
