/*
 * Describes where a stored site lives: a storage type, an optional account, a name, a reach and a
 * folder path. From these it builds a display location, a file-name form, a cache key and an
 * identity string that IdentityDeserialize parses back. Name and path segments are trimmed by a
 * Storage instance created lazily from StorageType, so StorageType or Storage must be set before
 * Name or the path. Database calls either create a fresh Storage per call or delegate to
 * Connection. Kill drops the cached query engine for this identity and site.
 */
using System;
using static Valsadex.Serializer;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex;

public partial class Moniker : Item
{
	[Exclude]
	[Interactivity(Importance.excluded)]
	public Type StorageType;

	[Exclude]
	private string account;

	[Exclude]
	private string name;

	/// <summary>
	/// Cached instance used only to trim names and segments and to supply the folder delimiter;
	/// cleared when the storage type changes.
	/// </summary>
	[Exclude]
	private Storage storageForValidation;
	
	[Exclude]
	public Reaches Reach;
	
	[Exclude]
	private string path;

	public Moniker() { }

	public Moniker(string identity) => IdentityDeserialize(identity);

	public Moniker(Type storageType, string account, string name, Reaches reach, params string[] path) : this()
	{
		// StorageType is assigned first because the Name setter and SetPath both need
		// StorageForValidation.
		StorageType = storageType;
		Account = account;
		Name = name;
		Reach = reach;
		SetPath(path);
	}
	
	public void Kill(Guid siteId = default)
	{
		QueryEngine.KillEngine(Identity, siteId);
	}
	
	public enum Reaches
	{
		Private, Shared, Public
	}

	[Interactivity(Importance.excluded)]
	public string Authorizee => IsSingleReach? Storage : Storage + ":" + Account;

	bool IsSingleReach => StorageType.IsAssignableTo(typeof(ISingleReachStorage));

	public string Location => string.Join('>', Authorizee.Chain(PathSegments).Chain([Name.Separate('.').Leading + ReachAppendix]));

	/// <summary>
	/// Shared reach or a single-reach storage adds nothing; otherwise Private gives "(Private)" and
	/// Public gives "(Public)".
	/// </summary>
	public string ReachAppendix => IsSingleReach || Reach == Reaches.Shared? string.Empty : $"({Reach})";

	public string LocationAsFilename
		=> string.Join('-', Storage.Chain(PathSegments).Chain([Name]));

	////////////////////////////// PROPERTIES /////////////////////////////
	
	public string Storage
	{
		get => StorageType?.Name;
		set
		{
			// Unregistered names throw; assigning the current type again keeps the cached
			// validation storage.
			var storageType = Valsadex.Storage.TryGetType(value) ?? throw new ArgumentException($"'{value}' is not a registered storage.");
			if (storageType != StorageType)
			{
				StorageType = storageType;
				storageForValidation = null;
			}
		}
	}

	public string Account
	{
		get => account;
		// '|' is rejected because Identity separates its fields with '|' and IdentityDeserialize
		// expects exactly four parts after the colon; null is allowed.
		set => account = value is not null && value.Any(c => c == '|')
						 ? throw new ArgumentException("'|' is not allowed.")
						 : value;
	}

	public string Name
	{
		get => name;
		set => name = TrimPathSegment(value);
	}

	public string TrimPathSegment(string segment) => StorageForValidation.TrimPathSegment(segment);

	Storage StorageForValidation => storageForValidation
		??= (Storage) Activator.CreateInstance(
			StorageType ?? throw new InvalidOperationException("Cannot set Path or Name before setting StorageType."));

	public string Path
	{
		get => path;
		// Unlike SetPath, this setter stores the value as given, with no trimming and no base
		// prefix.
		set => path = value;
	}

	public void SetPath(params string[] path)
	{
		// Null, empty or one blank segment yields just TestBasePath; otherwise the segments follow
		// TestBasePath, each is trimmed, and all are joined with FolderDelimiter.
		this.path = (path is null || path.Length == 0 || (path.Length == 1 && string.IsNullOrWhiteSpace(path[0]))
				   ? TestBasePath
				   : TestBasePath.Concat(path)).Select(s => TrimPathSegment(s)).Join(StorageForValidation.FolderDelimiter);
	}

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	public IEnumerable<string> PathSegments
		=> Path?.Split(StorageForValidation.FolderDelimiter)?.Skip(TestBasePath.Length) ?? [];

	public void AppendToPath(params string[] segments)
		=> SetPath([..PathSegments, ..segments]);

	public string GetPath()
		 => Path.Split(StorageForValidation.FolderDelimiter).Skip(TestBasePath.Length).ToArray().Join(StorageForValidation.FolderDelimiter);

	[Interactivity(Importance.excluded)]
	public string StorageKey => $"{StorageType}|{Account}|{Reach}";

	public override string ToString() => Location;

	//////////////////// OPERATIONS //////////////////////

	// This is for serialization, et al.
	public override string Identity => $"{Storage}:{Account ?? string.Empty}|{Name}|{Reach}|{Path}";

	/// <summary>
	/// Expects "Storage:account|name|Reach|path". The storage must be registered, the name must not
	/// be blank, and the reach must start with an uppercase letter, which also rules out the
	/// numeric forms Enum.TryParse accepts. Fields are set directly, skipping trimming, and a blank
	/// account becomes null.
	/// </summary>
	protected internal override void IdentityDeserialize(string identity)
	{
		var (sTypeName, restOfMoniker) = identity.Separate(':');
		var sType = Valsadex.Storage.TryGetType(sTypeName);
		if (sType is not null)
		{
			var parts = restOfMoniker.Split('|');
			if (parts is { Length: 4 } && parts[0] is { } account && parts[1] is { } name && !string.IsNullOrWhiteSpace(name)
				&& char.IsUpper(parts[2][0]) && Enum.TryParse<Reaches>(parts[2], out var reach) && parts[3] is { } path)
			{
				StorageType = sType;
				this.account = string.IsNullOrWhiteSpace(account) ? null : account;
				this.name = name;
				Reach = reach;
				this.path = path;
				return;
			}
		}
		throw new ArgumentException($"'{identity}' is not a valid moniker.");
	}

	//////////////// DATABASE OPERATIONS ///////////////////

	public async Task<bool> ExistsAsync()
	{
		// A new Storage is created and disposed for each call.
		using var storage = (Storage)Activator.CreateInstance(StorageType);
		return await storage.ExistsAsync(this).NoSync();
	}

	public async Task<Connection> ConnectAsync(Guid siteId = default, BasicUser.Credentials credentials = default, params string[] profiles)
	{
		try
		{
			return await Connection.ConnectAsync(this, siteId, credentials, profiles).NoSync();
		}
		catch (Exception e) when (e is not System.Security.SecurityException)
		{
			throw new IOException($"Failed to connect to {Location}.", e);
		}
	}

	public async Task CreateAsync(string caption, Guid siteId = default, bool pinned = false, BasicUser.Credentials credentials = default,
								  Func<Transaction, Task> onCreateAsync = null)
		=> await Connection.CreateSiteAsync(this, caption, siteId, pinned, credentials, onCreateAsync).NoSync();

	///////////////// RESTRUCTURING ////////////////

	public async Task RemoveAsync()
	{
		using var storage = (Storage)Activator.CreateInstance(StorageType);
		await storage.RemoveAsync(this).NoSync();
	}

	////////////////// ERRORS ///////////////////

	public System.Security.SecurityException CreateLogonException() => new System.Security.SecurityException($"Could not access {Location}");

	/// <summary>
	/// Prefix that SetPath puts before every path and that the segment readers skip; empty by
	/// default.
	/// </summary>
	internal static string[] TestBasePath = new string[] { };
}
