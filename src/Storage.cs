/*
 * Storage is the abstract base for site storage backends, which register their concrete types by
 * type name so that identity strings can create them. Each public operation first authorizes a
 * Moniker, which becomes the instance's current site, and only then calls the abstract On* hook
 * for the backend. FolderPath and ParentFolderPath are derived from that Moniker, so they are
 * usable only after authorization. File names for heads, transactions, blobs, indexes and zups are
 * built from the extension constants. Static state coordinates one OAuth2 authorization code flow
 * at a time: AuthorizeUsingOAuth2FlowAsync starts it, and ContinueOAuth2Flow or a timeout ends it.
 */
namespace Valsadex;

using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;

public abstract partial class Storage: IDisposable
{
    public const string FileExtension = ".valsadex";
    public const string SubFolder = ".valsadex-site";
    /// <summary>
    /// The concatenation yields "Head.valsadex-head", so the head name shares the ".valsadex" stem
    /// with transaction files.
    /// </summary>
    public const string HeadFilename = "Head" + Storage.FileExtension + "-head";
    public const string IndexFileExtension = ".valsadex-index";
    public const string BlobExtension = ".valsadex-blob";
    public const string IndexPrefix = "Index";
    public const string IndexFilename = Storage.IndexPrefix + Storage.IndexFileExtension;
    public const string LibraryExtension = ".valsadex-library.bin";
    public const string SiteExtension = ".valsadex-site.bin";
    public const string ZupExtension = ".valsadex-zup";
    public const string HostForOAuthRedir = "auth";
    /// <summary>
    /// AuthorizeUsingOAuth2FlowAsync calls this with the authorize url plus a state parameter. If
    /// it is unset, the resulting exception is caught there and faults the returned task.
    /// </summary>
    public static Func<string, Task>? LaunchOAuth2FlowAsync;

    /// <summary>
    /// Receives the depth already offset by EnumerateSitesAsync, not the caller's raw depth.
    /// </summary>
    protected abstract IAsyncEnumerable<Moniker> OnEnumerateSitesAsync(uint depth);

    protected internal abstract char FolderDelimiter { get; }

    // Returns a folder path.
    protected internal abstract string ValsadexPath { get; }

    // Reads the current committed transaction head.
    protected internal abstract Task<byte[]?> ReadHeadAsync();

    // Returns the transaction data, or null if the transaction log does not exist.
    protected internal abstract Task<byte[]?> ReadTxAsync(uint tx);

    // Returns the file contents, or null if the file does not exist.
    protected internal abstract Task<byte[]?> ReadBinaryAsync(string name);

    protected internal abstract Task<bool> TxBeginAsync(uint tx);

    protected internal abstract Task TxAbortAsync(uint tx);

    protected internal abstract Task TxWriteAsync(uint tx, byte[] data);

    protected internal abstract Task TxCommitAsync(uint tx, byte[] head);

    public abstract void Dispose();

    protected internal abstract Task<bool> ExistsBlobAsync(string name);

    protected internal abstract Task<Stream> OpenBlobForUploadAsync(string name);

    protected internal abstract Task<Stream?> TryOpenBlobForDownloadAsync(string name);

    protected internal abstract Task TryDeleteBlobAsync(string name, params string[] path);

    /// <summary>
    /// Item1 must equal the moniker's account after authorization, and it is also the account part
    /// of UserIdentity.
    /// </summary>
    public abstract (string, string) Authorizee { get; }

    protected abstract Task<bool> OnExistsAsync();

    protected abstract Task OnCreateAsync(byte[] head);

    protected abstract Task OnConnectAsync();

    protected abstract Task OnRemoveAsync();

    /// <summary>
    /// The value can be set only while it is still null, so once a non-null store is installed, any
    /// further assignment throws, even an assignment of null.
    /// </summary>
    public static ISecureStorage? SecureStorage
    {
        internal get => Storage.secureStorage;

        set 
        {
            if(Storage.secureStorage != null)
                throw new NotSupportedException("Cannot change Storage.SecureStorage.");

            Storage.secureStorage = value;
        }
    }
    
    /// <summary>
    /// Caches a client id per storage type and reach under a key such as "MyStorage.Shared". On a
    /// miss, it fetches the id once via Connection.GetGlobalAsync and saves it. SecureStorage must
    /// already be set.
    /// </summary>
    protected async Task<string?> GetClientIdAsync(Moniker.Reaches reach)
    {
        var key = GetType().Name + '.' + reach;
        string? id;
        if((id = await SecureStorage!.GetAsync(key).NoSync()) == null)
        {
            id = await Connection.GetGlobalAsync(key).NoSync();
            await SecureStorage.SetAsync(key, id!).NoSync();
        }

        return id;
    }

    /*
     * Removes all entries from the secure storage.
     */
    public static void ClearSecureStorage() => SecureStorage!.RemoveAll();

    /*
     * Clears the secure storage entry for 'moniker', such that user will be
     * required to authorize access upon next connection to the 'moniker'.
     */
    public static void ClearAccessTickets(Moniker moniker) =>
        Storage.SecureStorage!.Remove(moniker.StorageKey.CompressToBase64String());

    /// <summary>
    /// Tries the whole identity first, then the Leading part from splitting on ':', so both
    /// "MyStorage" and "MyStorage:someone" resolve to the same entry. Null or whitespace identities
    /// always miss.
    /// </summary>
    static bool TryGetEntry(string? identity, out (Type type, string? oAuth2Redir) storage)
    {
        if(!string.IsNullOrWhiteSpace(identity) &&
            (Storage.registry.TryGetValue(identity, out storage) ||
            Storage.registry.TryGetValue(identity.Separate(':', false).Leading, out storage))) // Assume initial portion is "StorageType:account".
            return true;

        storage = default;
        return false;
    }

    public static Type? TryGetType(string? identity)
    { return Storage.TryGetEntry(identity, out var storage) ? storage.type : null; }

    public static string? TryGetName(string? identity)
    { return Storage.TryGetEntry(identity, out var storage) ? storage.type.Name : null; }

    public static string? TryGetOAuth2RedirectUri(string? identity)
    { return Storage.TryGetEntry(identity, out var storage) ? storage.oAuth2Redir : null; }

    /// <summary>
    /// Throws ArgumentException both for an unknown type and for a known type registered without a
    /// redirect uri.
    /// </summary>
    public static string GetOAuth2RedirectUri(string identity) =>
        TryGetOAuth2RedirectUri(identity) ?? throw new ArgumentException($"'{identity}' does not identify a known storage type.");

    /// <summary>
    /// Activator.CreateInstance needs a parameterless constructor on the registered type. The new
    /// instance has no Moniker until it is authorized.
    /// </summary>
    public static Storage? TryCreateStorage(string identity) =>
        TryGetEntry(identity, out var storage) ? (Storage)Activator.CreateInstance(storage.type)! : null;

    public static Storage CreateStorage(string identity) =>
        TryCreateStorage(identity) ?? throw new ArgumentException($"'{identity}' does not identify a known storage type.");

    /// <summary>
    /// Drops the last delimited segment of FolderPath, e.g. "root/p/n" with '/' becomes "root/p". A
    /// path with no delimiter gives an empty string.
    /// </summary>
    protected string ParentFolderPath =>
        string.Join(FolderDelimiter, FolderPath.Split(FolderDelimiter)[..^1]);

    /// <summary>
    /// Adds 2 to the depth passed to the backend. uint.MaxValue and uint.MaxValue - 1 pass through
    /// unchanged, so the addition cannot wrap, e.g. 0 becomes 2.
    /// </summary>
    public IAsyncEnumerable<Moniker> EnumerateSitesAsync(uint depth = uint.MaxValue) =>
        OnEnumerateSitesAsync(depth < uint.MaxValue - 1 ? depth + 2 : depth);

    public async IAsyncEnumerable<Moniker> EnumerateSitesAsync(Moniker basis, uint depth = uint.MaxValue)
    {
        // Authorizing first sets Moniker, which the backend enumeration relies on through
        // FolderPath and SharedPath.
        await AuthorizeAsync(basis).NoSync();

        await foreach(var entry in EnumerateSitesAsync(depth).NoSync())
            yield return entry;
    }
    
    /// <summary>
    /// Creates a fresh storage for identity and lists shared sites followed by private ones. Local
    /// storages that are not ISingleReachStorage yield both; non-local storages list shared only.
    /// The same instance is re-authorized for each reach, which replaces its Moniker.
    /// </summary>
    public static async IAsyncEnumerable<Moniker> EnumerateSitesAsync(string? identity, string? account,
        uint depth = uint.MaxValue)
    {
        var oldTestBasePath = Moniker.TestBasePath;
        // Moniker.TestBasePath is emptied while the monikers are built. The finally block restores
        // it even if the caller stops enumerating early.
        Moniker.TestBasePath = [];
        
        try
        {
            var storage = CreateStorage(identity!);
            if(storage is ILocalStorage)
            {
                if(storage is not ISingleReachStorage) // a single reach storage has no shared sites
                    await foreach(var entry in storage!.EnumerateSitesAsync(
                        new Moniker(storage.GetType(), account, "_", Moniker.Reaches.Shared), depth).NoSync())
                        yield return entry;

                await foreach(var entry in storage!.EnumerateSitesAsync(
                    new Moniker(storage.GetType(), account, "_", Moniker.Reaches.Private), depth).NoSync())
                    yield return entry;
            }
            else
            {
                await foreach(var entry in storage!.EnumerateSitesAsync(
                    new(storage.GetType(), account, "_", Moniker.Reaches.Shared),
                    depth).NoSync())
                    yield return entry;
            }
        }
        finally
        {
            Moniker.TestBasePath = oldTestBasePath;
        }
    }

    public virtual bool IsEmailValidated => false;

    protected internal virtual string? SharedPath => null;

    /// <summary>
    /// Example: for a private moniker with ValsadexPath "root", Path "p" and Name "n" and delimiter
    /// '/', the result is "root/p/n". Shared monikers use SharedPath instead, which is null unless
    /// a subclass overrides it. Public reach throws.
    /// </summary>
    protected internal string FolderPath
    {
        get
        {
            string path;
            switch(Moniker.Reach)
            {
            case Moniker.Reaches.Private:
                path = Combine(ValsadexPath, Combine(Moniker.Path, Moniker.Name));
                break;

            case Moniker.Reaches.Shared:
                path = Combine(SharedPath!, Combine(Moniker.Path, Moniker.Name));
                break;

            case Moniker.Reaches.Public:
                throw new NotImplementedException($"TODO: support public sites as in '{Moniker}'.");

            default:
                throw new BugException($"Unknown moniker reach in '{Moniker}'.");
            }

            return path;
        }
    }

    /// <summary>
    /// Adds the delimiter only when s1 lacks a trailing one, so "a/" + "b" and "a" + "b" both give
    /// "a/b". An empty or whitespace s1 returns s2 unchanged.
    /// </summary>
    string Combine(string? s1, string? s2)
    {
        if(string.IsNullOrWhiteSpace(s1))
            return s2!;

        if(s1[^1] == FolderDelimiter)
            return s1 + s2;

        return s1 + FolderDelimiter + s2;
    }

    /// <summary>
    /// The transaction number is zero-padded to ten digits, e.g. 42 gives "0000000042.valsadex-tx",
    /// so names sort in transaction order.
    /// </summary>
    public static string TxFilename(uint tx) => $"{tx:0000000000}{Storage.FileExtension}-tx";

    public static string BlobFilename(Handle handle) => $"{handle.Value:0000000000}{Storage.BlobExtension}";

    /// <summary>
    /// For transaction 42 this gives "Index.0000000042.valsadex-index", which is distinct from the
    /// uncommitted IndexFilename.
    /// </summary>
    public static string CommittedIndexFilename(uint tx) => $"{Storage.IndexPrefix}.{tx:0000000000}{Storage.IndexFileExtension}";

    public static string ZupFilename(User user, string idiom) => $"{idiom}{user.Handle.Value:0000000000}{Storage.ZupExtension}";

    /// <summary>
    /// UploadAsync throws NotSupportedException unless the subclass overrides it, so index writes
    /// work only on writable backends.
    /// </summary>
    internal Task WriteIndexAsync(byte[] data) => UploadAsync(Storage.IndexFilename, data);

    /*
     * Returns null if the index file doesn't exist.
     */
    protected internal virtual Task<byte[]?> ReadIndexAsync() => ReadBinaryAsync(Storage.IndexFilename);

    internal Task WriteCommittedIndexAsync(uint tx, byte[] data) =>
        UploadAsync(Storage.CommittedIndexFilename(tx), data);

    /*
     * Returns the index, or null if the file can't be found.
     */
    internal async Task<byte[]?> TryReadCommittedIndexAsync(uint tx)
    {
        // ReadBinaryAsync may itself return null. Backends that throw instead are mapped to null
        // here when the error is IO related or an InvalidOperationException whose message mentions
        // "found". Any other exception propagates.
        try
        {
            return await ReadBinaryAsync(Storage.CommittedIndexFilename(tx)).NoSync();
        }
        catch(Exception x) when(x is FileNotFoundException || x is IOException || (
            x is InvalidOperationException && (x.Message.Contains("found") || x.Message.Contains("Found"))))
        {
            return null;
        }
    }

    /// <summary>
    /// After Register("MyApp"), this is "com.valsadex.myapp".
    /// </summary>
    public static string SchemeForOAuthRedir => "com.valsadex." + AppNameForOAuthRedir;

    /// <summary>
    /// Must run before RegisterStorage calls, because those calls compute the default redirect uri
    /// immediately.
    /// </summary>
    public static void Register(string appNameForOAuthRedir) =>
        AppNameForOAuthRedir = appNameForOAuthRedir.ToLowerInvariant();

    /// <summary>
    /// Keyed by the simple type name, and Dictionary.Add throws on a duplicate name. Without an
    /// explicit redirect, the default is "&lt;scheme&gt;://auth", or null if no app name was
    /// registered yet.
    /// </summary>
    protected static void RegisterStorage(Type storage, string? oAuth2Redir = null) =>
        Storage.registry.Add(storage.Name, (storage, oAuth2Redir?.ToLowerInvariant() ??
            (AppNameForOAuthRedir == null ? null : SchemeForOAuthRedir + "://" + Storage.HostForOAuthRedir)));

    /// <summary>
    /// Stays null until authorization succeeds, and is reset to null when authorization fails.
    /// </summary>
    public Moniker Moniker { get; protected set; } = null!;

    public string? ConnectionId { get; internal set; }

    internal string? AuthorizedTicket { get; private set; }

    /// <summary>
    /// The short-circuit compares references, so an equal but distinct moniker is authorized again.
    /// Moniker is assigned before the hook runs so that the hook can use FolderPath. A failure
    /// clears it, so the next call retries instead of short-circuiting.
    /// </summary>
    protected async Task AuthorizeAsync(Moniker moniker)
    {
        if(ReferenceEquals(Moniker, moniker ?? throw new ArgumentNullException(nameof(moniker))))
            return;

        Moniker = moniker;
        try
        {
            NotificationHub.Debug("authorizing {0}".With(moniker.Location));
            // Tickets are stored compressed and Base64-encoded under a key derived from the
            // moniker's StorageKey, which is the same key ClearAccessTickets removes.
            var key = Moniker.StorageKey.CompressToBase64String();
            var ticket = (await SecureStorage!.GetAsync(key).NoSync()).DecompressFromBase64String();
            AuthorizedTicket = await (Moniker.Reach == Moniker.Reaches.Shared ?
                OnAuthorizeSharedAsync(ticket) : OnAuthorizeAsync(ticket)).NoSync();

            // Rejects a hook that authorized a different account than the one the moniker names.
            if(Authorizee.Item1 != moniker.Account)
                throw new SecurityException($"Authorization for {moniker.Storage} failed, " +
                    $"because the account was changed from {moniker.Account} to {Authorizee.Item1}.");

            // Writes back only a non-null ticket that differs from the stored one, so the default
            // hooks, which return null, never touch secure storage.
            if(AuthorizedTicket != null && AuthorizedTicket != ticket)
                await SecureStorage.SetAsync(key, AuthorizedTicket.CompressToBase64String()).NoSync();
        }
        catch
        {
            Moniker = null!;
            throw;
        }
    }

    protected internal virtual Task<string?> OnAuthorizeAsync(string? ticket) => Task.FromResult<string?>(null);

    protected internal virtual Task<string?> OnAuthorizeSharedAsync(string? ticket) => Task.FromResult<string?>(null);

    /// <summary>
    /// Produces "TypeName:account", which is the form TryGetEntry resolves through its fallback on
    /// ':'.
    /// </summary>
    public string UserIdentity => GetType().Name + ":" + Authorizee.Item1;

    /// <summary>
    /// Each of these entry points authorizes and then calls its hook, so the hook always runs with
    /// Moniker set to the given moniker.
    /// </summary>
    public async Task<bool> ExistsAsync(Moniker moniker)
    {
        await AuthorizeAsync(moniker).NoSync();
        return await OnExistsAsync().NoSync();
    }

    internal async Task CreateAsync(Moniker moniker, byte[] head)
    {
        await AuthorizeAsync(moniker).NoSync();
        NotificationHub.Inform("creating site at {0}".With(moniker.Location));
        await OnCreateAsync(head).NoSync();
    }

    internal async Task ConnectAsync(Moniker moniker)
    {
        await AuthorizeAsync(moniker).NoSync();
        NotificationHub.Inform("connecting to {0}".With(moniker.Location));
        await OnConnectAsync().NoSync();
    }

    internal async Task RemoveAsync(Moniker moniker)
    {
        await AuthorizeAsync(moniker).NoSync();
        NotificationHub.Inform("removing site at {0}".With(moniker.Location));
        await OnRemoveAsync().NoSync();
    }

    protected internal virtual Task<string?> CreatePublicShareAsync(string name, params string[] path) => Task.FromResult<string?>(null);

    protected internal virtual Task<byte[]?> ReadPublicShareAsync(string shareId) => Task.FromResult<byte[]?>(null);

    /// <summary>Writes a file of the site, optionally in a sub-folder given by <paramref name="path"/>.</summary>
    protected internal virtual Task UploadAsync(string name, byte[] content, params string[] path)
        => throw new NotSupportedException($"{GetType().Name} cannot write '{name}'.");

    /// <summary>
    /// Unlike AuthorizeAsync, the supplied ticket is kept only in AuthorizedTicket and is not saved
    /// to secure storage. The connection is opened within the same try, so a failure there also
    /// clears Moniker.
    /// </summary>
    internal async Task AuthorizeAsInviteeAsync(string ticket, Moniker moniker, string invitee)
    {
        if(ReferenceEquals(Moniker, moniker ?? throw new ArgumentNullException(nameof(moniker))))
            return;

        Moniker = moniker;
        try
        {
            if(moniker.Reach != Moniker.Reaches.Shared)
                throw new ArgumentOutOfRangeException(nameof(moniker), moniker, "Only 'Shared' monikers are supported.");

            NotificationHub.Debug("authorizing {0} as invitee to {1}".With(invitee, moniker.Location));
            await OnAuthorizeAsInviteeAsync(ticket).NoSync();
            AuthorizedTicket = ticket;
            await OnConnectAsync().NoSync();
        }
        catch
        {
            Moniker = null!;
            throw;
        }
    }

    protected virtual Task OnAuthorizeAsInviteeAsync(string ticket) => Task.CompletedTask;

    /// <summary>
    /// Throws unless this type was registered and a redirect uri was resolved for it.
    /// </summary>
    protected string OAuth2RedirectUri => GetOAuth2RedirectUri(GetType().Name);

    /*
     * The following supports implementing the authorization code flow
     * (https://tools.ietf.org/html/rfc6749#section-1.3.1) on each platform.
     */
    public static string AppNameForOAuthRedir { get; private set; } = null!;

    static ISecureStorage? secureStorage = null;
    static readonly Dictionary<string, (Type type, string? oAuth2Redir)> registry = new();

    /// <summary>
    /// Non-null while a flow is pending. This slot is what limits the process to one flow at a
    /// time.
    /// </summary>
    static TaskCompletionSource<(Uri redirectUri, string state)>? oAuth2AuthorizationCompletion;
    static readonly object oAuth2AuthorizationLock = new();
    /// <summary>
    /// Sent with the launch url and handed back with the redirect uri, so the caller can match the
    /// redirect to its request.
    /// </summary>
    static string? oauth2State;

    public static TimeSpan OAuth2FlowTimeout = TimeSpan.FromMinutes(3);

    /*
     * Launches the OAuth2 authorization code flow for 'url' via 'LaunchOAuth2FlowAsync'. The returned
     * task completes when 'ContinueOAuth2Flow' receives the redirect uri, or fails after 'OAuth2FlowTimeout'.
     */
    public static Task<(Uri? redirectUri, string? state)> AuthorizeUsingOAuth2FlowAsync(string url)
    {
        lock(Storage.oAuth2AuthorizationLock)
        {
            if(Storage.oAuth2AuthorizationCompletion != null)
                throw new BugException("Cannot launch another OAuth2 authorization flow. You can either wait up" +
                    $" to {3} minutes for the ongoing OAuth2 flow to time out or shut down and restart" +
                    $" '{Assembly.GetEntryAssembly()!.GetName().Name}'");

            Storage.oAuth2AuthorizationCompletion = new();
            var task = Storage.oAuth2AuthorizationCompletion.Task;
            try
            {
                // The state is a new, encoded Guid that is handed back with the redirect uri.
                Storage.oauth2State = HttpUtility.UrlEncode(Guid.NewGuid().ToString());
                LaunchOAuth2FlowAsync!(url + "&state=" + Storage.oauth2State).Await();

                // The timer captures the completion it guards and faults it only if that
                // completion is still pending after the delay. This prevents an old timer from
                // timing out a newer flow.
                Task.Run(async () =>
                {
                    var completion = Storage.oAuth2AuthorizationCompletion;
                    if(completion != null) // The completion might have resolved while the task was scheduled to execute due to asynchrony.
                    {
                        await Task.Delay(Storage.OAuth2FlowTimeout).NoSync();
                        lock(Storage.oAuth2AuthorizationLock)
                            if(Storage.oAuth2AuthorizationCompletion == completion) // If the completion isn't the one resolved by 'ContinueOAuth2Flow', it must have resolved already.
                                if(Storage.oAuth2AuthorizationCompletion.TrySetException(new TimeoutException($"OAuth2 flow timed out after {Storage.OAuth2FlowTimeout}.")))
                                    Storage.oAuth2AuthorizationCompletion = null!; // Ready for next request (OAuth2 flow).
                    }
                });
            }
            catch(Exception x)
            {
                Storage.oAuth2AuthorizationCompletion.SetException(x);
                Storage.oAuth2AuthorizationCompletion = null!; // Ready for next request (OAuth2 flow).
            }

            return task;
        }
    }

    // This must not be a Task returning method, so we can return 200 OK right away in case of async redirect.
    public static void ContinueOAuth2Flow(Uri redirectUri)
    {
        lock(Storage.oAuth2AuthorizationLock)
        {
            try
            {
                if(Storage.oAuth2AuthorizationCompletion != null)
                    if(Storage.oAuth2AuthorizationCompletion.TrySetResult((redirectUri, Storage.oauth2State!)))
                        Storage.oAuth2AuthorizationCompletion = null!; // Ready for next request (OAuth2 flow).

                if(Storage.oAuth2AuthorizationCompletion != null)
                    if(Storage.oAuth2AuthorizationCompletion.TrySetException(new ArgumentException(
                        $"Cannot parse redirect uri, {redirectUri.OriginalString}, from OAuth2 authorize code flow.")))
                        Storage.oAuth2AuthorizationCompletion = null!; // Ready for restart of OAuth2 flow.
            }
            catch(Exception x)
            {
                if(Storage.oAuth2AuthorizationCompletion!.TrySetException(x))
                    Storage.oAuth2AuthorizationCompletion = null!; // Ready for restart of OAuth2 flow.
            }
        }
    }

    /// <summary>
    /// Example: " My:File .txt. " loses ':' to become " MyFile .txt. ", then outer spaces and dots
    /// are trimmed to give "MyFile .txt", then the space before the dot is collapsed to give
    /// "MyFile.txt". Null input, or input that ends up blank, throws ArgumentNullException.
    /// </summary>
    public virtual string TrimPathSegment(string segment)
    {
        segment = Storage.BadCharacters.Replace(segment ?? throw new ArgumentNullException(nameof(segment)), string.Empty)
            .Trim(' ', '.');
        segment = Storage.SpacesBeforeDot.Replace(segment, ".");
        if(!string.IsNullOrWhiteSpace(segment))
            return segment;

        throw new ArgumentNullException(nameof(segment));
    }

    /// <summary>
    /// Matches one or more spaces directly before a dot.
    /// </summary>
    [GeneratedRegex(@" +\.")]
    private static partial Regex GetSpacesBeforeDotRegex();

    /// <summary>
    /// Matches slashes, backslashes, angle brackets, colon, double quote, pipe, question mark,
    /// asterisk and control characters 0 to 31.
    /// </summary>
    [GeneratedRegex(@"[/\\<>:""|?*\x00-\x1F]")]
    private static partial Regex GetBadCharactersRegex();

    /// <summary>
    /// The generated regexes are created once and shared by every TrimPathSegment call.
    /// </summary>
    static readonly Regex SpacesBeforeDot = Storage.GetSpacesBeforeDotRegex();
    static readonly Regex BadCharacters = Storage.GetBadCharactersRegex();
}
