/*
 * Serves a site read-only from one stream. The stream holds a length-prefixed head, a table of
 * transaction start positions, and a table of blob handles with positions, where each transaction
 * and blob is itself a length-prefixed byte block. OnConnectAsync must run first: it reads the
 * head and both tables into memory and keeps the stream open for later reads, which seek by the
 * stored positions. Write, create, remove and delete operations throw NotSupportedException. The
 * monikers supply the stream from an embedded resource, a file or HTTP.
 */
namespace Valsadex;

/// <summary>
/// Moniker of a readonly site that is read from a stream.
/// </summary>
public abstract class StreamMoniker : Moniker
{
    public abstract Task<Stream> GetStreamAsync();
    public StreamMoniker(Type storageType, string account, string name, Reaches reach)
        : base(storageType, account, name, reach) { }
}

public sealed class ReadonlyStreamStorage : Storage, ISingleReachStorage
{
    private Stream stream;
    private byte[] head;

    // Index '0' is the address of the begining of Transaction 1 data.
    private long[] transactionPositions;
    
    // Blob handle to stream position, read on connect.
    private Dictionary<uint, long> blobIndex;

    public static void Register() => RegisterStorage(typeof(ReadonlyStreamStorage));

    protected internal override char FolderDelimiter => '/';
    protected internal override string ValsadexPath => throw new NotSupportedException();
    protected internal override Task<byte[]> ReadHeadAsync() => Task.FromResult(head);
    protected internal override async Task<byte[]> ReadTxAsync(uint tx)
    {
        // Transaction numbers start at 1, so tx 1 reads the position at index 0. The block there
        // is a 4-byte length followed by that many bytes.
        stream.Position = transactionPositions[tx-1];
        var lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes).NoSync();
        var bytes = new byte[ReadCount(lengthBytes, 1)];
        await stream.ReadExactlyAsync(bytes).NoSync();
        return bytes;
    }

    /// <summary>
    /// Rejects negative counts and, on seekable streams, counts whose elements cannot fit in the
    /// bytes left. For example, 3 blob entries of 12 bytes need 36 bytes after the current
    /// position.
    /// </summary>
    private int ReadCount(byte[] countBytes, int elementSize)
    {
        var count = BitConverter.ToInt32(countBytes);
        if (count < 0 || (stream.CanSeek && (long)count * elementSize > stream.Length - stream.Position))
        {
            throw new InvalidDataException($"Invalid count {count} in site stream");
        }
        return count;
    }
    /// <summary>
    /// Reading the index file yields null, and any other name throws.
    /// </summary>
    protected internal override Task<byte[]> ReadBinaryAsync(string name) =>
        name == IndexFilename ? Task.FromResult<byte[]>(null) : throw new NotSupportedException();
    protected internal override Task<bool> TxBeginAsync(uint tx) => throw new NotSupportedException();
    protected internal override Task TxAbortAsync(uint tx) => throw new NotSupportedException();
    protected internal override Task TxWriteAsync(uint tx, byte[] data) => throw new NotSupportedException();
    protected internal override Task TxCommitAsync(uint tx, byte[] head) => throw new NotSupportedException();
    
    public override void Dispose() => stream?.Dispose();
    public override (string, string) Authorizee => (Moniker.Account, Moniker.Name);

    protected override Task<bool> OnExistsAsync() => throw new NotSupportedException();
    protected override Task OnCreateAsync(byte[] bytes) => throw new NotSupportedException();
    protected override async Task OnConnectAsync()
    {
        // The stream stays open after connect because transaction and blob reads seek it later;
        // Dispose closes it.
        stream = await ((StreamMoniker)Moniker).GetStreamAsync().NoSync(); // Do not wrap in 'using'
        var lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes).NoSync();
        head = new byte[ReadCount(lengthBytes, 1)];
        await stream.ReadExactlyAsync(head).NoSync();

        // Index transaction data.
        await stream.ReadExactlyAsync(lengthBytes).NoSync();
        // Each transaction entry is an 8-byte position.
        var txCount = ReadCount(lengthBytes, 8);
        transactionPositions = new long[txCount];
        var longBytes = new byte[8];
        for (int tx = 0; tx < txCount; tx++)
        {
            await stream.ReadExactlyAsync(longBytes).NoSync();
            transactionPositions[tx] = BitConverter.ToInt64(longBytes);
        }

        // Index binary data.
        await stream.ReadExactlyAsync(lengthBytes).NoSync();
        // Each blob entry is a 4-byte handle followed by an 8-byte position, 12 bytes in all. A
        // repeated handle keeps the later position.
        var blobCount = ReadCount(lengthBytes, 12);
        blobIndex = new Dictionary<uint, long>();
        var uintBytes = new byte[4];
        for (int blob = 0; blob < blobCount; blob++)
        {
            await stream.ReadExactlyAsync(uintBytes).NoSync();
            await stream.ReadExactlyAsync(longBytes).NoSync();
            blobIndex[BitConverter.ToUInt32(uintBytes)] = BitConverter.ToInt64(longBytes);
        }
    }

    protected override Task OnRemoveAsync() => throw new NotSupportedException();
    protected override IAsyncEnumerable<Moniker> OnEnumerateSitesAsync(uint depth) => throw new NotSupportedException();
    /// <summary>
    /// Takes the first ten characters of a blob name as its handle, so '0000000042' followed by
    /// anything maps to 42. Shorter names or non-numeric prefixes throw.
    /// </summary>
    private static uint ToHandle(string blobFilename) => uint.Parse(blobFilename[..10]);
    protected internal override Task<bool> ExistsBlobAsync(string name) => Task.FromResult(blobIndex.ContainsKey(ToHandle(name)));
    protected internal override Task<Stream> OpenBlobForUploadAsync(string name) => throw new NotSupportedException();
    /// <summary>
    /// An unknown handle gives null. A known blob is read whole into a MemoryStream, so the
    /// returned stream has its own position, separate from the site stream's.
    /// </summary>
    protected internal override async Task<Stream> TryOpenBlobForDownloadAsync(string name)
    {
        var h = ToHandle(name);
        if (!blobIndex.TryGetValue(h, out var position))
        {
            return null;
        }
        stream.Position = position;
        var lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes).NoSync();
        var length = ReadCount(lengthBytes, 1);
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes).NoSync();
        return new MemoryStream(bytes);
    }
    protected internal override Task TryDeleteBlobAsync(string name, params string[] path) => throw new NotSupportedException();
}

/// <summary>
/// Stream moniker approach for reading in-memory embeded resource.
/// </summary>
public class EmbeddedResourceMoniker : StreamMoniker
{
    public EmbeddedResourceMoniker(string assemblyName, string siteName)
        : base(typeof(ReadonlyStreamStorage), assemblyName, siteName, Reaches.Private) { }
    public override Task<Stream> GetStreamAsync()
    {
        // Finds the loaded assembly named by Account and opens the resource named from Name. For
        // example, Name 'demo' gives 'Valsadex.demo.valsadex-site.bin'.
        var assembly = AppDomain.CurrentDomain.GetAssemblies().GetSingle(a => a.GetName().Name == this.Account);
        var name = $"Valsadex.{this.Name}.valsadex-site.bin";
        var stream = assembly.GetManifestResourceStream(name);
        return Task.FromResult(stream);
    }
}
/// <summary>
/// Stream moniker approach for reading from file or web http/s.
/// </summary>
public class UriMoniker : StreamMoniker
{
    private readonly Uri theUri;
    /// <summary>
    /// The base receives placeholders that are then replaced from the URI: Account from the host,
    /// Path from the middle segments and Name from the last one. Segments '/', 'a/', 'b/',
    /// 'site.bin' give Path 'a/b' and Name 'site.bin'. With two or fewer segments, Path is not set
    /// here.
    /// </summary>
    public UriMoniker(string uri)
        : base(typeof(ReadonlyStreamStorage), null!, "dummy", Reaches.Public)
    {
        theUri = new Uri(uri);
        Account = theUri.Host;
        var segments = theUri.Segments;
        if (segments.Length > 2)
        {
            Path = segments[1..^1].Join("").Trim('/');
        }
        Name = segments[^1];
    }
    /// <summary>
    /// Files open read-only with shared reading. Http and https go through RobustHttpClient as a
    /// GET, and any other scheme throws.
    /// </summary>
    public async override Task<Stream> GetStreamAsync()
    {
        if (theUri.IsFile)
        {
            return File.Open(theUri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        else if (theUri.Scheme == Uri.UriSchemeHttp || theUri.Scheme == Uri.UriSchemeHttps)
        {
            return await RobustHttpClient.RequestAsync(async http =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, theUri);
                var response = await http.SendAsync(request).NoSync();
                return await response.Content.ReadAsStreamAsync().NoSync();
            }).NoSync();
        }
        else
        {
            throw new NotSupportedException($"'{theUri.Scheme}' is not supported");
        }
    }
}

/// <summary>
/// Compares items by the value the selector returns, using that value's Equals and GetHashCode, so
/// the selector must not return null.
/// </summary>
public class SelectComparer<T> : IEqualityComparer<T>
{
    private readonly Func<T, object> selector;

    public SelectComparer(Func<T, object> selector)
        => this.selector = selector;

    bool IEqualityComparer<T>.Equals(T x, T y) => selector(x).Equals(selector(y));
    int IEqualityComparer<T>.GetHashCode(T obj) => selector(obj).GetHashCode();
}
