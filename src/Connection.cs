using Valsadex;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Valsadex;

/// <summary>
/// Represents the shared connection state for one site.
/// </summary>	
[Serializer.Exclude]
public sealed class Connection : IDisposable
{
	#region static
	static Connection()
	{
		SemanticVersion.Init();
	}

	internal static async Task CreateSiteAsync(Moniker moniker, string caption, Guid siteId, bool pinned, BasicUser.Credentials credentials, Func<Transaction, Task> onCreateAsync)
	{
		var credentialsException = credentials.GetException();
		if (credentialsException != null) throw credentialsException;
		if (!credentials.AreEmpty && !BasicUser.IsStrongPassword(credentials.Password, out string description))
		{
			throw new SecurityException(description);
		}
		using var storage = (Valsadex.Storage)Activator.CreateInstance(moniker.StorageType)!;

		using var connection = new Connection(storage, moniker);
		connection.InitializeForCreation(siteId, pinned);
		var headBytes = Serializer.Serialize(connection.head).CompressToByteArray(CompressionLevel.Fastest);
		await storage.CreateAsync(moniker, headBytes).NoSync();
		try
		{
			connection.committedHeadBytes = headBytes;
			await storage.ConnectAsync(moniker).NoSync();
			using var tx = new Transaction(connection);
			await connection.InitializeNewSiteAsync(tx, caption, credentials).NoSync();
			await tx.PrefetchItemsAsync().NoSync();
			if (onCreateAsync is not null)
			{
				await onCreateAsync(tx).NoSync();
			}

			await tx.CommitAsync().NoSync();
		}
		catch
		{
			await storage.RemoveAsync(moniker).NoSync();
			throw;
		}
	}

	private void InitializeForCreation(Guid siteId, bool pinned)
	{
		SiteId = siteId;
		head = new()
		{
			Recent = Handle.Null,
			Creation = DateTimeOffset.UtcNow.TruncateToSeconds(),
			IsPinned = pinned,
		};
		InitializeEncryption();
		head.SiteIdHash = SiteIdHash!;
	}
	#endregion

	#region fields
	private readonly Random passwordPolicyPrng = new Random(42);
	private readonly Dictionary<uint, Transaction> committedTransactions = [];
	internal Dictionary<(Handle handle, Permissions permissions), bool> grants = [];
	private readonly SortedDictionary<uint, Index> committedIndeces = [];
	private readonly Aes aes = Aes.Create();
	#endregion
	#region ctor

	private Connection(Valsadex.Storage s, Moniker moniker)
	{
		this.storage = s;
		storage.ConnectionId = $"{connectionCount += 1}.{processGuid}";
		this.queryEngine = QueryEngine.GetEngine(this, moniker.Identity);
		this.Moniker = moniker;
	}
	#endregion

	#region debug infos
	/// <summary>
	/// <see cref="Moniker.Identity"/> of this connection.
	/// </summary>
	public string MonikerId => this.Moniker.Identity;

	/// <summary>
	/// Gets the <see cref="User.Identity"/> of the local user. 
	/// </summary>
	/// <remarks>
	/// Always the owner identity of the storage profile.
	/// </remarks>
	public User? User => this.user;

	/// <summary>
	/// Gets the identity of the actual <see cref="User"/>. 
	/// </summary>
	/// <value>
	/// <para>Null if <see cref="User"/> is null.</para>
	/// <para>Otherwise <see cref="User"/>.<see cref="User.Identity"/>.</para>
	/// </value>
	public string? UserIdentity => this.User?.Identity;

	/// <summary>
	/// Gets the name of the local user: Either user name or anonymous storage user name.
	/// </summary>
	/// <remarks>
	/// Always the owner name of the profile of the storage.
	/// </remarks>
	public string Username => username!;

	/// <summary>
	/// Gets a text that allows to identify the active user.
	/// </summary>
	/// <value>
	/// <para><see cref="Ownername"/> and, if profiles are active the list of <see cref="ActiveProfiles"/>.</para>
	/// <para><see cref="Ownername"/> is the storage owner, such as <c>me@yourdomain.com</c>.</para>
	/// <para><see cref="ActiveProfiles"/> is a list of <see cref="Profile.Name"/>s of selected profiles in brackets, separated by <c>'|'</c>,</para>
	/// <para>such as <c>me@yourdomain.com [A|B]</c>.</para>
	/// </value>
	public string Usertext => this.Username + (this.activeProfiles?.Any() ?? false ? " [" + string.Join("|", this.activeProfiles.Select(p => p.Name)) + "]" : string.Empty)!;

	/// <summary>
	/// Gets the owner as in <see cref="ILocalStorage.OwnerIdentity"/>.
	/// </summary>
	/// <remarks>
	/// Same as <c>Connection.</c><see cref="Valsadex.ILocalStorage.OwnerIdentity">Storage.OwnerIdentity</see>.
	/// </remarks>
	public string? Ownername => storage.Authorizee.Item2;

	/// <summary>
	/// The prefix components of the site (absolute path but without the container name).
	/// </summary>
	public string Location => this.Moniker.Location;

	/// <summary>
	/// Gets the location.
	/// </summary>
	/// <returns>The <see cref="Location"/>.</returns>
	public override string ToString()
	{
		return this.Usertext + " on " + this.Location;
	}
	#endregion

	#region identification & access
	private async Task InitializeNewSiteAsync(Transaction tx, string caption, BasicUser.Credentials credentials)
	{
		// Bootstrapping: 0. Build necessary types and folders

		tx.Types = new Container
		{
			Name = "Types",
			PermissionExpressions = PermissionExpression.List((Permissions.Schema | Permissions.Create | Permissions.Append, "$")),
		};

		// circular definition of the type of types
		tx.TypeTypeItem = new Valsadex.StorableType(typeof(Valsadex.StorableType), tx.Types, null);

		var containerTypeItem = new Valsadex.StorableType(typeof(Valsadex.Container), tx.Types, tx.TypeTypeItem);
		var proxyTypeItem = new Valsadex.StorableType(typeof(Valsadex.ItemProxy), tx.Types, tx.TypeTypeItem);
		var metadataTypeItem = new Valsadex.StorableType(typeof(Valsadex.Metadata), tx.Types, tx.TypeTypeItem);

		var items = new Valsadex.Container { Name = nameof(tx.Items) };
		var links = new Valsadex.Container { Name = nameof(tx.Links) };

		var metadata = new Metadata { Name = "Metadata", Caption = caption };

		tx.TypeTypeItem.ItemType = tx.TypeTypeItem;
		items.ItemType = links.ItemType = tx.Types.ItemType = containerTypeItem;
		metadata.ItemType = metadataTypeItem;

		// Bootstrapping: 1. Persist folders and types

		await tx.AddAsync(tx.Types).NoSync();
		await tx.AddAsync(tx.TypeTypeItem).NoSync();
		await tx.AddAsync(containerTypeItem).NoSync();
		await tx.AddAsync(proxyTypeItem).NoSync();
		await tx.AddAsync(metadataTypeItem).NoSync();
		await tx.AddAsync(items).NoSync();
		await tx.AddAsync(links).NoSync();

		// 2. custom bootstrapping:

		var security = await tx.AddAsync(new Container
		{
			Name = nameof(tx.Security),
			PermissionExpressions = tx.Types!.PermissionExpressions!.Concat(PermissionExpression.List((Permissions.Admin, "+"))).ToList(),
			ItemType = containerTypeItem,
		}).NoSync();

		// 3. build security types (the connection logs us in implicitly if we are the permitted user.)

		var profileType = await tx.AddItemTypeAsync<Profile>().NoSync();
		var basicUserType = await tx.AddItemTypeAsync<BasicUser>().NoSync();
		var passwordType = await tx.AddItemTypeAsync<BasicUser.Password>().NoSync();
		var storageUserType = await tx.AddItemTypeAsync<StorageUser>().NoSync();
		var inviteeType = await tx.AddItemTypeAsync<Invitee>().NoSync();

		// 4. Persist additional types and users in security folder:

		await tx.AddAsync(metadata).NoSync();

		if (tx.GetAdds(null).Count != InitialCountOfItems)
		{
			throw new BugException("Need to update initial count of items.");
		}

		if (credentials.AreEmpty)
		{
			// Ensure that the owner can log in again after logging out: store StorageUser:
			this.user = await security.AddAsync(new StorageUser
			{
				Account = storage.Authorizee.Item1!,
				StorageProvider = storage.GetType().Name,
				ItemType = storageUserType,
			}).NoSync();
			this.username = storage.Authorizee.Item2!; // must init before asserting PermittedUser.

		}
		else
		{
			// Ensure that we can log in again after logging out: store BasicUser:
			this.user = await security.AddAsync(new BasicUser
			{
				Name = credentials.Username!,
				ItemType = basicUserType,
			}).NoSync();
			await ((BasicUser)this.user).SetPasswordAsync(credentials.Password).NoSync();
			this.username = ((BasicUser)this.user).Name!; // must init before asserting PermittedUser.
		}
	}

	internal static async Task<Connection> ConnectAsync(Moniker moniker, Guid siteId, BasicUser.Credentials credentials, params string[]? profiles)
	{
		var credentialsException = credentials.GetException();
		if (credentialsException != null) throw credentialsException;

		var storage = (Valsadex.Storage)Activator.CreateInstance(moniker.StorageType)!;
		var connection = new Connection(storage, moniker)
		{
			SiteId = siteId,
		};
		await storage.ConnectAsync(moniker).NoSync();
		await connection.InitializeExistingStorageAsync(connection, credentials, profiles).NoSync();
		return connection;
	}

	/// <summary>
	/// Logon or log out.
	/// </summary>
	private async Task InitializeExistingStorageAsync(Connection authenticatingConnection, BasicUser.Credentials credentials, params string[]? profiles)
	{
		var connectProfiles = profiles == null ? null : new Profile[profiles.Length];

		User? localUser = null;
		var basicUserAuthenticationOutcome = User.AuthenticationOutcomes.Unauthenticated;

		try
		{
			using (var tx = await CreateTransactionAsync().NoSync()) //: read local existing information
			{
				if (credentials.AreEmpty)
				{
					localUser = await tx.Security.GetAsync<StorageUser>(authenticatingConnection.storage.UserIdentity!).NoSync();
				}
				else
				{
					localUser = await tx.Security.GetAsync<BasicUser>(credentials.Username!).NoSync();
					basicUserAuthenticationOutcome = await ((BasicUser)localUser).AuthenticateAsync(credentials.Password!).NoSync();
					if (basicUserAuthenticationOutcome == User.AuthenticationOutcomes.Unauthenticated)
						localUser = null;
				}

				if (localUser?.IsDisabled ?? false)
					localUser = null;

				if (localUser != null)
				{
					// Get profiles
					if (localUser.Profiles != null)
					{
						foreach (var prof in localUser.Profiles)
						{
							await prof.LookupItemAsync(tx).NoSync();
						}
					}
					if (profiles != null)
					{
						for (var i = 0; i < profiles.Length; i++)
						{
							connectProfiles![i] = await tx.Security.GetAsync<Profile>(profiles[i]).NoSync();
							if (localUser.Profiles == null || !localUser.Profiles.Any(l => l.Handle == connectProfiles[i].Handle))
							{
								localUser = null;
								break;
							}
						}
					}
				}
			}
		}
		catch (Exception) { localUser = null; }

		AssertThat(localUser != null);

		if (basicUserAuthenticationOutcome == User.AuthenticationOutcomes.TimeToRenew && passwordPolicyPrng.Next(5) < 1)
			throw new SecurityException("Please renew your password soon!");


		this.activeProfiles = connectProfiles;
		this.user = localUser;
		this.username = credentials.AreEmpty ? authenticatingConnection.Authorizee.Item2 : ((BasicUser)localUser!).Name;
	}


	private void AssertThat(bool ok)
	{
		if (!ok)
			throw this.Moniker.CreateLogonException();
	}

	internal bool IsInitalized => User != null;

	/// <summary>
	/// Gets the storage provider and account of the logged in owner.
	/// </summary>
	public (string?, string?) Authorizee => storage?.Authorizee ?? (null, null);

	/// <summary>
	/// Gets an array of untainted profile names. 
	/// </summary>
	/// <value>
	/// Nongenuine profiles are disregarded. 
	/// An empty array when there are no active profiles.
	/// </value>
	public string[] ActiveProfiles => activeProfiles?.Select(p => p.Name).ToArray() ?? [];


	/// <summary>
	/// Acquires as repository readable and writeable with the ticket as invitee.
	/// </summary>
	/// <param name="token">The <see cref="Invitee.Package"/> with its <see cref="Invitee.Package.TicketToRead"/>.</param>
	/// <returns>The remote repository.</returns>
	internal async Task<Connection> ConnectAsInviteeAsync(string token)
	{
		var (remoteConnection, invitation, package) = await InitializeAsInviteeAsync(token).NoSync();

		// we can log in into remote connection
		var profiles = invitation.Profile == null ? null : new[] { invitation.Profile };
		await remoteConnection.InitializeExistingStorageAsync(this, default, profiles).NoSync();

		using (var remoteTransaction = await remoteConnection.CreateTransactionAsync().NoSync())
		{
			var firstLoginUser = (await remoteTransaction.Security.GetAsync<Invitee>(package.FirstLoginUsername!).NoSync());
		}

		return remoteConnection;
	}

	private async Task<(Connection, Invitee.Information, Invitee.Package)> InitializeAsInviteeAsync(string token)
	{
		if (storage.Moniker.Reach != Moniker.Reaches.Private) throw new InvalidOperationException($"'{storage.Moniker}' does not represent a private site.");

		var package = Invitee.Package.Parse(token);
		var remoteStorage = Valsadex.Storage.CreateStorage(package.Storage!);

		// read shared public blob
		var byteArray = await remoteStorage.ReadPublicShareAsync(package.ShareId!).NoSync();

		var info = package.Decode(byteArray, this);

		var remoteMoniker = new Moniker
		{
			Storage = package.Storage,
			Account = info.Account,
			Name = info.Name,
			Reach = Moniker.Reaches.Shared,
			Path = info.Path,
		};

		// must assume invitee relation as ticket owner
		await remoteStorage.AuthorizeAsInviteeAsync(info.TicketToWrite!, remoteMoniker, this.Moniker.Authorizee).NoSync();
		AssertThat(remoteMoniker.Account == remoteStorage.Authorizee.Item1);
		var remoteConnection = new Connection(remoteStorage, remoteMoniker)
		{
			SiteId = info.SiteId,
		};
		return (remoteConnection, info, package);
	}

	/// <summary>
	/// Gets an account and logs in under that context.
	/// </summary>
	/// <param name="token">Token was created by <see cref="Item.CreateInviteAsync(string, string?)" /> or <see cref="BasicUser.CreateInviteAsync(string?, string?, string?)" />.</param>
	/// <returns>Local <see cref="User"/> for remote repository. Null when unsuccessful to log in.</returns>
	/// <exception cref="InvalidOperationException"><see cref="Moniker.Reach">Moniker.Reach</see> is not Private.</exception>
	internal async Task<User?> BeginAcceptInvitationAsync(string token)
	{
		var (remoteConnection, info, package) = await InitializeAsInviteeAsync(token).NoSync();

		var profiles = info.Profile == null ? null : new[] { info.Profile };
		var credentials = new BasicUser.Credentials
		{
			Username = package.FirstLoginUsername!,
			Password = info.GeneratePassword(),
		};
		await remoteConnection.InitializeExistingStorageAsync(remoteConnection, credentials, profiles).NoSync();
		var remoteTransaction = await remoteConnection.CreateTransactionAsync().NoSync(); // not disposed: the returned user's, which Invitation.AcceptAsync commits

		// get admin profile before initializing grants:
		var adminProfile = await remoteTransaction.Security.GetAsync<Profile>("+").NoSync();

		// in case our last logon included different profiles:
		remoteConnection.grants = new();

		// This unlocks granting Admin rights to the Storage Owner:
		if (remoteConnection.activeProfiles == null)
			remoteConnection.activeProfiles = [adminProfile];
		else
			remoteConnection.activeProfiles = remoteConnection.activeProfiles.Concat([adminProfile]).ToArray();
		// This means that the "first login user" (i.e. UI role) can manipulate all users.
		if (await remoteTransaction.Security.FindAsync<User>(storage.UserIdentity!).NoSync() is { } user) return user;

		// we now need to remove the first login user as it is not the authentication profile
		var remoteInvitee = await remoteTransaction.Security.GetAsync<Invitee>(package.FirstLoginUsername!).NoSync();
		remoteInvitee.IsDisabled = true;
		await remoteInvitee.UpdateAsync().NoSync();

		return info.Profile == null
			? await StorageUser.CreateAsAliasAsync(remoteInvitee, storage.GetType().Name, Moniker.Account!, []).NoSync()
			: await StorageUser.CreateAsAliasAsync(remoteInvitee, storage.GetType().Name, Moniker.Account!, Link.To(await remoteTransaction.Security.GetAsync<Profile>(info.Profile).NoSync())).NoSync();
	}
	#endregion
	#region transaction creation

	/// <summary>
	/// Creates a transaction on the local repository.
	/// </summary>
	/// <returns>A new transaction.</returns>
	public async Task<Transaction> CreateTransactionAsync()
	{
		NotificationHub.Debug("accessing {0}".With(this.Moniker.Location), null);    // fast NOP if no subscribers
		await GetMostRecentAsync().NoSync();
		var tx = new Transaction(this);
		await tx.PrefetchItemsAsync().NoSync();

		if (this.User != null)
		{
			this.user = await tx.Security.GetAsync<User>(this.User.Identity).NoSync();
			AssertThat(!this.User.IsDisabled);
		}
		return tx;
	}

	/// <summary>
	/// Gets the committed transaction with the given id.
	/// </summary>
	/// <param name="txId">Transaction Id</param>
	/// <returns>The committed transaction.</returns>
	/// <exception cref="ArgumentOutOfRangeException">Head.Recent.TxId is smaller than tx.</exception>
	public async Task<Transaction> GetCommittedTransactionAsync(uint txId)
	{
		if (txId < 2)
			throw new ArgumentOutOfRangeException(nameof(txId));

		NotificationHub.Debug("accessing {0}".With(Moniker.Location), null);    // fast NOP if no subscribers
		await GetMostRecentAsync().NoSync();

		if (txId > head.Recent.TxId)
		{
			throw new ArgumentOutOfRangeException(nameof(txId), $"Cannot access transaction #{txId} of {this}, because the most recent is #{head.Recent.TxId}.");
		}

		if (!committedTransactions.TryGetValue(txId, out var tx))
		{
			var newTx = new Transaction(this, txId);
			await newTx.PrefetchItemsAsync().NoSync();
			// Race condition would only create redundant transaction:
			lock (committedTransactions)
			{
				if (!committedTransactions.TryGetValue(txId, out tx))
				{
					committedTransactions.Add(txId, newTx);
					return newTx;
				}
			}
			newTx.Dispose();
		}

		return tx;
	}

	/// <summary>
	/// Dispose of both parts of a pair of <see cref="Storage"/> and local <see cref="Connection"/>.
	/// </summary>
	void IDisposable.Dispose()
	{
		var storage = this.storage;
		this.storage = null!;
		storage?.Dispose();

		lock (committedTransactions)
		{
			foreach (var value in committedTransactions.Values) value.Dispose();
			committedTransactions.Clear();
		}
		DisposeEncryption();
	}
	#endregion

	#region head & most recent transaction, async

	/// <summary>
	/// Updates the entire snapshot. 
	/// </summary>
	/// <returns>The handle of the most recent transaction.</returns>
	/// <remarks>
	/// It will download and deserialize the head bytes and store them in <see cref="head"/>.
	/// </remarks>	
	public async Task<Handle> GetMostRecentAsync()
	{
		var headBytes = await storage.ReadHeadAsync().NoSync();
		committedHeadBytes = headBytes;
		this.head = Serializer.Deserialize<Head>(committedHeadBytes.Decompress());

		if (!IsEncryptionInitialized)
			InitializeEncryption();

		if (!this.SiteIdHash.SequenceEqual(this.head.SiteIdHash)) throw new SecurityException("Mismatch between connection object and head file.");

		// clean up index:
		if ((this.index?.InSyncWithTx ?? uint.MaxValue) != head.Recent.TxId)
		{
			// our index is outdated!
			this.index = null!;
		}
		return head.Recent;
	}

	/// <summary>
	/// Gets the admin profile from the head file.
	/// </summary>
	internal string? AdminProfile => head.AdminProfile;

	/// <summary>
	/// Asserts that the admin profile is specified and requires it. 
	/// </summary>
	/// <exception cref="SecurityException">The admin profile is specified but missing.</exception>
	internal void AssertAdminProfile()
	{
		if (AdminProfile != null && !(activeProfiles?.Any(p => p.Name == AdminProfile) ?? false))
		{
			throw new SecurityException("This operation requires the '" + AdminProfile + "' profile");
		}
	}

	/// <summary>
	/// Gets the index to the most recent transaction. 
	/// </summary>
	/// <returns>An index to find the recent transaction.</returns>
	internal Index? Index => index;
	#endregion
	#region management

	/// <summary>
	/// Records the committed head and index bytes.
	/// </summary>
	internal void ConfirmCommit(byte[] headBytes, byte[] indexBytes)
	{
		committedHeadBytes = headBytes;
		committedIndexBytes = indexBytes;
	}

	/// <summary>
	/// Cumulates an index starting the first tx of the index to <paramref name="txId"/>.
	/// </summary>
	/// <param name="txId">The id of the committed transaction.</param>
	/// <returns>The index in sync with <paramref name="txId"/>.</returns>
	/// <remarks>
	/// <para>Caches any new index information in the storage.</para>
	/// </remarks>
	internal async Task<Index> GetCommittedTxIndexAsync(uint txId)
	{
		if (!committedIndeces.TryGetValue(txId, out var index))
		{
			// Improve performance using already persisted index files

			var alreadyPersistedIndex = await storage.TryReadCommittedIndexAsync(txId).NoSync();
			if (alreadyPersistedIndex != null)
			{
				var newIndex = Serializer.Deserialize<Index>(alreadyPersistedIndex.Decompress())!;
				lock (committedIndeces)
				{
					// race condition will only cause redundant work
					if (committedIndeces.TryGetValue(txId, out index)) return index;
					committedIndeces.Add(txId, newIndex);
				}
				return newIndex;
			}
			NotificationHub.Debug($"building index for committed transaction #{txId} of {this}.", null); // fast NOP if no subscribers

			// look for an index up to tx - 1. Because most likely we are querying a log.
			// a copy, as the cached earlier index must stay in sync with its own transaction
			index = committedIndeces.LastOrDefault(kv => kv.Key < txId).Value is { } earlier ? Serializer.Deserialize<Index>(Serializer.Serialize(earlier))! : Index.Create();
			for (var tx = index.InSyncWithTx + 1; tx <= txId; tx++)
			{
				NotificationHub.Debug($"  indexing: {tx * 100 / txId}%", null);    // fast NOP if no subscribers
				index.Increment(await queryEngine.GetTxAsync(tx).NoSync());
			}
			lock (committedIndeces)
			{
				// race condition will only cause redundant work
				if (committedIndeces.TryGetValue(txId, out var newIndex)) return newIndex;

				committedIndeces.Add(txId, index);
			}
			NotificationHub.Debug($"saving index for committed transaction #{txId} of {this}.", null);    // fast NOP if no subscribers

			#pragma warning disable CS4014
			// store always
            var serializedIndex = Serializer.Serialize(index);
            Task.Run(()=>storage.WriteCommittedIndexAsync(txId, serializedIndex.CompressToByteArray(CompressionLevel.Optimal)));
			#pragma warning restore CS4014
		}
		return index;
	}

	/// <summary>
	/// Gets the index to the <see cref="Head"/> snapshot.
	/// </summary>
	/// <returns>The index of the <see cref="Head"/> snapshot.</returns>
	/// <exception cref="BugException"><see cref="head"/> <c>.Recent.TxId</c> is out of sync <see cref="Valsadex.Index.InSyncWithTx"/> with <see cref="Index"/></exception>
	/// <remarks>
	/// Either retrieves or forces <see cref="Index"/> calculation.
	/// <para>Index automatically expires if our snapshot is even just one transaction outdated!.</para>
	/// <para>Contacts storage async. if needed.</para>
	/// </remarks>
	internal async Task<Index> GetHeadIndexAsync()
	{
		if (index == null)
		{
			if (this.head.Recent.IsNull)
			{
				// not an error, but would throw in create:
				index = Index.Create();
			}
			else
			{
				//Load from disk or calculate
				var saveIndex = false;
				try
				{
					committedIndexBytes = await storage.ReadIndexAsync().NoSync();
					if (committedIndexBytes != null)
						index = Serializer.Deserialize<Index>(committedIndexBytes.Decompress());
				}
				catch (Exception)
				{
					saveIndex = true;
				}
				if (index == null || index.InSyncWithTx > head.Recent.TxId)
				{
					NotificationHub.Debug($"rebuilding index for {this} across {head.Recent.TxId} transactions from scratch.", null);    // fast NOP if no subscribers
					index = Index.Create();
				}
				var count = this.head.Recent.TxId - index.InSyncWithTx;
				// we have an index that is at most head.Recent.TxId and at least 1!
				for (var tx = index.InSyncWithTx + 1; tx <= head.Recent.TxId; tx++)
				{
					NotificationHub.Debug($"  indexing: {tx * 100 / count}%", null); // fast NOP if no subscribers
					index.Increment(await queryEngine.GetTxAsync(tx).NoSync());
				}
				if (saveIndex)
				{
					// always do this
					NotificationHub.Debug($"saving index for {this}...", null);	// fast NOP if no subscribers
					#pragma warning disable CA2025
					var serializedIndex = Serializer.Serialize(index);
					Task.Run(() => storage.WriteIndexAsync(serializedIndex.CompressToByteArray(CompressionLevel.Optimal)));
					#pragma warning restore CA2025					
				}
			}
		}
		if (index.InSyncWithTx != head.Recent.TxId)
			throw new BugException($"Failed to get index (#{index.InSyncWithTx}) in sync with head (#{head.Recent.TxId})!");
		return index;
	}

	/// <summary>
	/// A flat list of types.
	/// </summary>
	internal List<Item>? TypesCache { get; private set; }

	internal async Task LoadTypesAsync(Container types)
	{
		// here we are in our code emitting queries.

		// we can count to head.Recent - if empty, we have no BLOBs
		if (this.head.Recent.TxId > 0 && IsInitalized
			&& !(TypesCache?[0].Handle == types.Handle))
		{
			TypesCache = [];
			await CollectTypesAsync(types).NoSync();
		}
	}

	internal async Task<byte[]> CommitAsync(Head newHead, byte[] headBytes)
	{
		#region write index to storage
		if (index.InSyncWithTx != newHead.Recent.TxId)
			throw new BugException($"Cannot commit with index (#{index.InSyncWithTx}) and head (#{newHead.Recent.TxId}) out of sync!");

		var serializedIndex = Serializer.Serialize(index);
		var indexBytes = serializedIndex.CompressToByteArray(CompressionLevel.Optimal);

		await storage.WriteIndexAsync(indexBytes).NoSync();
		#endregion
		#region finish by atomically writing Head to storage

		await storage.TxCommitAsync(newHead.Recent.TxId, headBytes).NoSync();
		head = newHead;
		#endregion
		return indexBytes;
	}

	internal async Task RollbackAsync(uint newTx, bool writeHead, bool writeIndex)
	{
		#region abort tx, restore head and index
		if (newTx != 0)
			await storage.TxAbortAsync(newTx).NoSync();
		index = committedIndexBytes == null ? null! : Serializer.Deserialize<Index>(committedIndexBytes.Decompress())!;
		if (writeHead)
		{
			// last chance to not corrupt site here!
			try
			{
				await storage.UploadAsync("Head.valsadex-head", committedHeadBytes).NoSync();
			}
			catch (Exception)
			{
				// retry once
				await Task.Delay(TimeSpan.FromSeconds(1)).NoSync();
				await storage.UploadAsync("Head.valsadex-head", committedHeadBytes).NoSync();
			}
		}
		if (writeIndex)
		{
			// always important
			try
			{
				await storage.WriteIndexAsync(committedIndexBytes).NoSync();
			}
			catch (Exception)
			{
				// retry once
				await Task.Delay(TimeSpan.FromSeconds(1)).NoSync();
				await storage.WriteIndexAsync(committedIndexBytes).NoSync();
			}
		}
		#endregion
	}
	#endregion
	#region site importing & exporting
	internal class Head
	{
		/// <summary>
		/// A hash of the SiteId to avoid weak encryption.
		/// </summary>
		public byte[] SiteIdHash { get; set; }

		/// <summary>
		/// A flag indicating whether the log includes an image of the contents.
		/// </summary>
		public bool IsPinned { get; set; }

		/// <summary>
		/// The handle of the most recent transaction. <c>transaction.Handle == 1..Recent.Trans</c>
		/// </summary>
		public Handle Recent { get; set; }

		/// <summary>
		/// Date and time of the commit. Same as the creation time of the most recent log.
		/// </summary>
		public DateTimeOffset Written { get; set; }

		/// <summary>
		/// Date and time of the creation.
		/// </summary>
		public DateTimeOffset Creation { get; set; }

		/// <summary>
		/// An optional admin profile.
		/// </summary>
		/// <remarks>
		/// <para>Attempting to commit without that profile <see cref="SecurityException">raises</see>.</para>
		/// </remarks>
		public string AdminProfile { get; set; }
	}

	/// <summary>
	/// Streams out the current <see cref="Head"/>, then the <see cref="Transaction"/>s, and then the <see cref="IBlob"/>s.
	/// </summary>
	/// <param name="stream">A plain unencrypted stream.</param>
	/// <returns></returns>
	public async Task WriteAsync(Stream stream)
	{
		#region write Head bytes
		NotificationHub.Debug($"writing head for {this}", null);
		await write(committedHeadBytes!).NoSync();
		var txCount = (int)head.Recent.TxId;
		await stream.WriteAsync(BitConverter.GetBytes(txCount)).NoSync();
		#endregion

		#region reserve space to write seek positions
		var seekPositions = new long[txCount];
		var positionOfTransactionSeekPositionCollection = stream.Position;
		var nullBytes = new byte[sizeof(long)];
		foreach (var unused in seekPositions)
		{
			await stream.WriteAsync(nullBytes).NoSync();   // null seek position
		}
		#endregion

		#region collect BLOBs
		var blobBytesForHandle = new Dictionary<uint, byte[]>();
		using (var tx = await CreateTransactionAsync().NoSync())
		{
			await foreach (var blob in EnumerateTypesAndFoldersAsync(tx))
			{
				blobBytesForHandle.Add(blob.Handle!.Value, await storage.ReadBinaryAsync(Storage.BlobFilename(blob.Handle)).NoSync()); // as stored (encrypted): the reader decrypts
			}
		}
		async ValueTask write(byte[] bytes)
		{
			await stream.WriteAsync(BitConverter.GetBytes(bytes.Length)).NoSync();
			await stream.WriteAsync(bytes).NoSync();
		}
		#endregion

		#region reserve space to write BLOB seek positions
		await stream.WriteAsync(BitConverter.GetBytes(blobBytesForHandle.Count)).NoSync();
		var blobSeekPositions = new Dictionary<uint, long>();
		var positionOfBlobSeekPositionCollection = stream.Position;
		var nullHandleBytes = new byte[sizeof(uint)];
		foreach (var unused in blobBytesForHandle)
		{
			await stream.WriteAsync(nullHandleBytes).NoSync();   // null handle
			await stream.WriteAsync(nullBytes).NoSync();   // null seek position
		}
		#endregion

		#region write out bytes of transactions and BLOBs and remember actual seek positions
		for (var txId = 1u; txId <= head.Recent.TxId; txId++)
		{
			seekPositions[txId - 1] = stream.Position;
			NotificationHub.Progress($"writing tx {txId} for {this}", null);
			var txBytes = await storage.ReadTxAsync(txId).NoSync();
			await write(txBytes).NoSync();
		}
		foreach (var kv in blobBytesForHandle)
		{
			blobSeekPositions[kv.Key] = stream.Position;
			NotificationHub.Progress($"writing BLOB {kv.Key} for {this}", null);
			await write(kv.Value).NoSync();
		}
		#endregion

		#region overwrite the previously reserved areas with bytes of positions
		stream.Position = positionOfTransactionSeekPositionCollection;
		foreach (var seekPosition in seekPositions)
		{
			await stream.WriteAsync(BitConverter.GetBytes(seekPosition)).NoSync();
		}
		stream.Position = positionOfBlobSeekPositionCollection;
		foreach (var (handle, seekPosition) in blobSeekPositions)
		{
			await stream.WriteAsync(BitConverter.GetBytes(handle)).NoSync();
			await stream.WriteAsync(BitConverter.GetBytes(seekPosition)).NoSync();
		}
		#endregion

		static async IAsyncEnumerable<IBlob> EnumerateTypesAndFoldersAsync(Transaction transaction)
		{
			await foreach (var blob in EnumerateBlobsAsync(transaction.Types)) yield return blob;
			await foreach (var blob in EnumerateBlobsAsync(transaction.Items)) yield return blob;
		}
	}

	#endregion
	#region encryption

	internal Stream Pack(uint iv, Stream target) => Pack(key!, GetIv(iv), target);

	internal Stream DePack(Stream source, uint iv) => DePack(source, key!, GetIv(iv));

	private DeflateStream Pack(byte[] key, byte[] iv, Stream target)
	{
		var cs = new CryptoStream(target, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write);
		return new(cs, CompressionLevel.Optimal);
	}

	private DeflateStream DePack(Stream source, byte[] key, byte[] iv)
	{
		return new(new CryptoStream(source, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read), CompressionMode.Decompress);
	}

	private Connection() { }

	/// <summary>
	/// Compresses and encrypts the given globals.
	/// </summary>
	/// <param name="globals">Lines of <c>key:value</c> pairs.</param>
	/// <returns>The encrypted bytes.</returns>
	public static byte[] EncryptGlobals(string globals)
	{
		using var connection = new Connection();

		var seed = "Globals".CompressToByteArray(CompressionLevel.Fastest);
		var key = SHA256.HashData(seed);
		var iv = GetIv(BitConverter.GetBytes(0b101010u)); // 42
		return connection.CompressAndEncrypt(globals, key, iv);
	}

	/// <summary>
	/// Where <see cref="GetGlobalAsync"/> reads the globals that <c>valsadex spitglobals</c> writes: a web address or a file.
	/// </summary>
	public static Uri GlobalsUri { get; set; } = new("https://downloads.example/globals.bin");

	public static async Task<string> GetGlobalAsync(string key)
	{
		#pragma warning disable IDISP014
		if (Globals == null)
		{
			using var client = new HttpClient();
			Globals = GlobalsUri.IsFile ? await File.ReadAllBytesAsync(GlobalsUri.LocalPath).NoSync() : await client.GetByteArrayAsync(GlobalsUri).NoSync();
		}

		using var connection = new Connection();

		var seed = "Globals".CompressToByteArray(CompressionLevel.Fastest);
		var k = SHA256.HashData(seed);
		var iv = GetIv(BitConverter.GetBytes(0b101010u)); // 42

		return connection.DecryptAndDecompress(Globals!, k, iv).Split('\n').Select(line => line.Trim().Separate(':')).First(kv => kv.Leading == key).Trailing;
		#pragma warning restore IDISP014
	}

	
	public async Task<string> GarbleAsync(string text)
	{
		var (exclusion, shredded) = text.Shred(text);
		var key = exclusion.CompressToByteArray(CompressionLevel.Fastest);

		var globalId = await GetGlobalAsync("Garble").NoSync();
		var iv = GetIv(BitConverter.GetBytes(uint.Parse(globalId)));	
		return Convert.ToBase64String(CompressAndEncrypt(shredded, key, iv));
	}

	/// <summary>
	/// Compresses and encrypts the text with the site key.
	/// </summary>
	/// <param name="text">The text to encrypt.</param>
	/// <param name="iv">A non-zero counter from which the IV is derived.</param>
	/// <returns>The encrypted bytes.</returns>
	internal byte[] CompressAndEncrypt(string text, uint iv) => CompressAndEncrypt(text, key!, GetIv(iv));

	/// <summary>
	/// Compresses and encrypts the text.
	/// </summary>
	/// <param name="text">The text to encrypt.</param>
	/// <param name="key">The AES key.</param>
	/// <param name="iv">The AES IV.</param>
	/// <returns>The encrypted bytes.</returns>
	internal byte[] CompressAndEncrypt(string text, byte[] key, byte[] iv)
	{
		using var ms = new MemoryStream();
		this.CompressAndEncrypt(text, key!, iv, ms);
		return ms.ToArray();
	}

	private void CompressAndEncrypt(string text, byte[] key, byte[] iv, Stream target)
	{
		using var deflateStream = Pack(key!, iv, target);
		using var streamWriter = new StreamWriter(deflateStream);
		streamWriter.Write(text);
	}

	/// <summary>
	/// Gets the full text revealed from the data. 
	/// </summary>
	/// <param name="data">Compressed and encrypted bytes.</param>
	/// <param name="iv">A non-zero counter from which the IV is derived.</param>
	/// <returns>The decrypted text.</returns>
	internal string DecryptAndDecompress(byte[] data, uint iv) => DecryptAndDecompress(data, key!, GetIv(iv));

	/// <summary>
	/// Gets the full text revealed from the data. 
	/// </summary>
	/// <param name="data">Compressed and encrypted bytes.</param>
	/// <param name="key">The AES key.</param>
	/// <param name="iv">The AES IV.</param>
	internal string DecryptAndDecompress(byte[] data, byte[] key, byte[] iv)
	{
		using var ms = new MemoryStream(data);
		using var decompressor = this.DePack(ms, key, iv);
		using var reader = new StreamReader(decompressor);
		return reader.ReadToEnd();
	}

	/// <summary>
	/// Gets the full text revealed from the data stream. 
	/// </summary>
	/// <param name="source">A source to read from.</param>
	/// <param name="iv">Usually some counter (serialized UInt32).</param>
	/// <returns>A string with the source's full text.</returns>
	internal string DecryptAndDecompress(Stream source, uint iv) => DecryptAndDecompress(source, key!, GetIv(iv));

	/// <summary>
	/// Gets the full text revealed from the data stream. 
	/// </summary>
	/// <param name="source">A source to read from.</param>
	/// <param name="key">The AES key.</param>
	/// <param name="iv">The AES IV.</param>
	internal string DecryptAndDecompress(Stream source, byte[] key, byte[] iv)
	{
		using var decompressor = DePack(source, key, iv);
		using var reader = new StreamReader(decompressor);
		return reader.ReadToEnd();
	}
	#endregion

	#region Head

	/// <summary>
	/// A pointer to the most recent commited transaction.
	/// </summary>
	/// <value>The most recently created non-null handle stored in the transaction log.</value>
	public Handle Recent => head.Recent;

	/// <summary>
	/// Gets the creation time of this site (first transaction).
	/// </summary>
	/// <value>The <see cref="DateTimeOffset"/> when the site was created.</value>
	public DateTimeOffset Creation => head.Creation;

	/// <summary>
	/// Gets a value indicating whether this connection might be pinned to the machine. 
	/// </summary>
	/// <value>false if the site stays on the web site only.</value>
	public bool IsPinned => head.IsPinned;


	/// <summary>
	/// A unique identifier of this site.
	/// </summary>
	internal Guid SiteId { get => siteId; private set => (siteId, queryEngine) = (value, QueryEngine.GetEngine(this, Moniker.Identity)); } // the engine is shared per moniker and site id
	private Guid siteId;

	/// <summary>
	/// Indicates that this is a site for development purposes only.
	/// </summary>
	/// <remarks>
	/// Repository of development may be in memory resulting in frequent transaction failures due to race conditions.
	/// </remarks>
	public bool IsTestSite => SiteId == default;

	/// <summary>
	/// A hash of the <see cref="SiteId"/>. 
	/// </summary>
	/// <value>In cleartext, this may be used as a strong and in terms of <c>copy paste</c> secure site identity.</value>
	public string SiteHash => siteHash ??= Convert.ToBase64String(SiteIdHash);
	private string? siteHash;

	internal byte[] SiteIdHash { get; private set; }

	/// <summary>
	/// Derives a 16 byte IV from the given counter and the creation time.
	/// </summary>
	private byte[] GetIv(uint iv)
	{
		if (iv != 0)
		{
			var bytes = BitConverter.GetBytes(iv);
			var rawIv = bytes.Concat(creationBytes!).ToArray();
			var sha256 = GetIv(rawIv);
			return sha256;
		}
		throw new ArgumentNullException(nameof(iv));
	}

	internal static byte[] GetIv(byte[] bytes)
	{
		// get a ~unique... IV
		var iv = new List<byte>();
		var sha256 = SHA256.HashData(bytes);
		iv.AddRange(sha256.Take(16));
		return iv.ToArray();
	}

	/// <summary>
	/// Gets a value indicating whether encryption of the connection is initialized. 
	/// </summary>
	/// <value>Is <see langword="true"/> if encryption was initialized; otherwise, <see langword="false"/>.</value>
	/// <remarks>
	/// Encryption is initialized on first Head read or first head/site creation.
	/// <para>This flag determines whether encryption is initialized.</para>
	/// </remarks>
	private bool IsEncryptionInitialized => key != null;


	/// <summary>
	/// Derives the site id hash, the creation bytes and the key.
	/// </summary>
	private void InitializeEncryption()
	{
		var siteId = this.SiteId.ToByteArray();
		this.SiteIdHash = SHA256.HashData(siteId);

		this.creationBytes = BitConverter.GetBytes(this.Creation.Ticks);

		var seed = siteId.AsEnumerable();
		if (IsPinned)
		{
			seed = seed.Concat(Encoding.Unicode.GetBytes(MonikerId));	// text must be interoperable.
			if(storage is ILocalStorage) seed = seed.Concat(deviceIdBytes!);
		}
		var key = new List<byte>();
		key.AddRange(seed);
		// the plain hash of the site id is public in the head, so the key of a site that is not pinned is derived apart from it
		this.key = IsPinned ? SHA256.HashData(key.ToArray()) : HKDF.DeriveKey(HashAlgorithmName.SHA256, key.ToArray(), 32);
	}


	/// <summary>
	/// Gets a local identifier with which data is encrypted that requires to be pinned (i.e. in <see cref="Index"/> or <see cref="Head"/>, but not in <see cref="Transaction"/>s).
	/// </summary>
	public static string? DeviceId 
	{
		get => deviceId; 
		set => deviceIdBytes = Encoding.Unicode.GetBytes(deviceId = value!); 
	}
	private static byte[]? deviceIdBytes;
	private static string? deviceId;

	/// <summary>
	/// Clears the key material and disposes the cipher.
	/// </summary>
	private void DisposeEncryption()
	{
		this.key = null;
		this.SiteIdHash = this.creationBytes = null!;
		aes.Dispose();
	}
	#endregion

	#region type explosion

	private async Task CollectTypesAsync(Item item)
	{
		TypesCache!.Add(item);
		var subitems = await item.FindItemsAsync(".*", 1, null).NoSync();

		foreach (var subItem in subitems) await CollectTypesAsync(subItem).NoSync();
	}

	/// <summary>
	/// Enumerates the items of the container that have an existing BLOB.
	/// </summary>
	internal static async IAsyncEnumerable<IBlob> EnumerateBlobsAsync(Container container)
	{
		var enumerable = await container.FindItemsAsync(".*", 0, null).NoSync();
		foreach (var item in enumerable.OfType<Valsadex.IBlob>())
		{
			if (!await item.BlobExistsAsync().NoSync()) continue;
			yield return item;
		}
	}
	#endregion

	#region data members

	/// <summary>
	/// The moniker of the site.
	/// </summary>
	public readonly Moniker Moniker;

	internal Dictionary<uint, (uint inTx, string identity)>? AutoIncrementedLastIds;

	/// <summary>
	/// A process id unknown even to the operating system, used to identify another connection in the same process.
	/// </summary>
	private static readonly Guid processGuid = Guid.NewGuid();

	/// <summary>
	/// Identifies another connection in this process.
	/// </summary>
	private static int connectionCount = 0;

	/// <summary>
	/// The storage of the site.
	/// </summary>
	internal Valsadex.Storage storage;

	/// <summary>
	/// a plan executor.
	/// </summary>
	internal Valsadex.QueryEngine queryEngine;

	/// <summary>
	/// The logged in user.
	/// </summary>
	private Valsadex.User? user;

	private string? username = null;

	/// <summary>
	/// Number of items added when bootstrapping a new site.
	/// </summary>
	internal const int InitialCountOfItems = 14;

	/// <summary>
	/// Activated profiles.
	/// </summary>
	internal Profile[]? activeProfiles = null;


	/// <summary>
	/// Cache of the head.
	/// </summary>
	private Head? head;

	/// <summary>
	/// Snapshot index cache.
	/// </summary>
	private Index index = null!;

	/// <summary>
	/// Not confirmed.
	/// </summary>
	private byte[]? committedHeadBytes = null!;
	private byte[]? committedIndexBytes = null!;

	private static byte[]? Globals = null;
	/// <summary>
	/// 32 byte key derived from the <see cref="SiteId"/>.
	/// </summary>
	private byte[]? key;
	private byte[] creationBytes = null!;
	#endregion
}
