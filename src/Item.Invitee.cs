/*
 * Creates a one-time invited user and builds the token that carries its access data. On add, the
 * user gets a random GUID name. Once added, it ensures a profile named "+" exists and collects
 * connection details into Information. It then sets a password derived from those details. When
 * the add is committed, the transaction sends the invitation and hands the resulting token to
 * RetrieveToken. Package splits encrypted Information into a main part and a residue that goes
 * inside the token, along with compressed storage metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Valsadex
{
	public class Invitee : BasicUser
	{
		public string Name => base.Name;

		[Serializer.Exclude]
		public Action<string> RetrieveToken;

		/// <summary>
		/// Invitees cannot be cloned. Each one gets a fresh GUID as its name.
		/// </summary>
		protected internal override Task OnAddAsync(Item clonedFrom)
		{
			if (clonedFrom != null)
				throw new NotSupportedException($"Cannot clone {clonedFrom}.");

			base.Name = Guid.NewGuid().ToString();
			return base.OnAddAsync(clonedFrom);
		}

		[Serializer.Exclude]
		private Information information;

		/// <summary>
		/// Must run before OnCommitAddAsync, which sends the Information built here.
		/// </summary>
		protected internal override async Task OnAddedAsync(Item clonedFrom)
		{
			if (clonedFrom != null)
				throw new NotSupportedException($"Cannot clone {clonedFrom}.");

			if (await this.Transaction.Security.FindAsync<Profile>("+").NoSync() == null)
				await this.Transaction.Security.AddAsync(new Profile { Name = "+" }).NoSync();

			// Uses the first linked profile, resolved lazily, or null when there is none.
			var profile = await (Profiles.FirstOrDefault()?.LazyTargetAsync(this.Transaction) ?? Task.FromResult<Profile>(null)).NoSync();
			this.information = new Information
			{
				Account = this.Transaction.Connection.Authorizee.Item1,
				Name = this.Transaction.Connection.Moniker.Name,
				Path = this.Transaction.Connection.Moniker.Path,
				Profile = profile?.Name,
				SiteId = this.Transaction.Connection.SiteId,
			};

			await SetPasswordAsync(this.information.GeneratePassword()).NoSync();
		}

		/// <summary>
		/// Subscribers receive the token only through RetrieveToken. Nothing else here keeps it.
		/// </summary>
		protected internal override async Task OnCommitAddAsync()
		{
			var package = await this.Transaction.InviteAsync(information, Name).NoSync();
			this.RetrieveToken?.Invoke(package.Token);
		}

		internal struct Package
		{
			public string Storage;
			public string ShareId;
			public string FirstLoginUsername;
			public byte[] InformationResidue;

			private const int mainShredCount = 10;

			[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
			public string Token
			{
				get
				{
					// Storage, ShareId and FirstLoginUsername are joined with '|' and compressed.
					// None of them may contain '|', or Parse would not get exactly three parts
					// back.
					var cipherMeta = string.Join("|", this.Storage, this.ShareId, this.FirstLoginUsername).CompressToByteArray(CompressionLevel.Optimal);
					// Note: Length is limited to 0x10000.
					var length = new[] { (byte)(cipherMeta.Length & 0xFF), (byte)((cipherMeta.Length >> 8) & 0xFF) };
					// Layout: the residue bytes, then the compressed metadata, then its length as
					// two little-endian bytes at the end.
					return HttpUtility.UrlEncode(Convert.ToBase64String((((InformationResidue as IEnumerable<byte>).Concat(cipherMeta)).Concat(length)).ToArray()));
				}
			}

			public static Package Parse(string token)
			{
				var bytes = Convert.FromBase64String(HttpUtility.UrlDecode(token));
				// Reads the length from the last two bytes. Example: 0x2C then 0x01 gives 0x01 <<
				// 8 + 0x2C = 300.
				var length = (bytes[bytes.Length - 1] << 8) + bytes[bytes.Length - 2];

				// Everything before the metadata block is the residue.
				var meta = bytes.Skip(bytes.Length - length - 2).Take(length).ToArray().Decompress().Split('|');
				if (meta.Length != 3)
					throw new ArgumentException($"Failed to parse '{token}'.", nameof(token));
				return new Package
				{
					Storage = meta[0],
					ShareId = meta[1],
					FirstLoginUsername = meta[2],
					InformationResidue = bytes.Take(bytes.Length - length - 2).ToArray()
				};
			}

			/// <summary>
			/// Sets InformationResidue as a side effect, so it must be called before Token is read.
			/// The returned main part is kept outside the token.
			/// </summary>
			public byte[] Encode(Information information, Connection connection)
			{
				// The encrypted Information is split into 11 pieces, using FirstLoginUsername. The
				// last piece becomes the residue.
				var encoded = StringExtensions.Shred(FirstLoginUsername, connection.CompressAndEncrypt(Serializer.Serialize(information), GetKey(), GetIv()), mainShredCount + 1);
				this.InformationResidue = encoded[mainShredCount];

				// Header of 20 bytes: two little-endian bytes for the length of each of the first
				// ten pieces, which follow in order.
				var lengths = new byte[2 * mainShredCount];
				for (var i = 0; i < mainShredCount; i++)
				{
					lengths[i << 1] = (byte)(encoded[i].Length & 0xFF);
					lengths[(i << 1) + 1] = (byte)((encoded[i].Length >> 8) & 0xFF);
				}

				var main = lengths as IEnumerable<byte>;
				for (var i = 0; i < mainShredCount; i++)
					main = main.Concat(encoded[i]);

				return main.ToArray();
			}

			/// <summary>
			/// Key: SHA-256 of the UTF-16 bytes of FirstLoginUsername. IV: derived from Storage.
			/// Decode therefore needs the same username and storage that Encode used.
			/// </summary>
			private readonly byte[] GetKey() => SHA256.HashData(Encoding.Unicode.GetBytes(this.FirstLoginUsername));
			private readonly byte[] GetIv() => Connection.GetIv(Encoding.Unicode.GetBytes(this.Storage));

			/// <summary>
			/// Reverses Encode. It reads the ten lengths from the 20-byte header, then copies each
			/// piece starting at offset 20. The residue is added back from the token before
			/// splicing and decrypting.
			/// </summary>
			public readonly Information Decode(byte[] informationMain, Connection connection)
			{
				var lengths = new int[mainShredCount];
				for (var i = 0; i < mainShredCount; i++)
					lengths[i] = (informationMain[i << 1]) + (informationMain[(i << 1) + 1] << 8);

				var encoded = new byte[mainShredCount + 1][];
				var n = 2 * mainShredCount;
				for (var i = 0; i < mainShredCount; i++)
				{
					encoded[i] = new byte[lengths[i]];
					Array.Copy(informationMain, n, encoded[i], 0, lengths[i]);
					n += lengths[i];
				}
				encoded[mainShredCount] = this.InformationResidue;

				return Serializer.Deserialize<Information>(connection.DecryptAndDecompress(StringExtensions.Splice(this.FirstLoginUsername, encoded), GetKey(), GetIv()));
			}
		}

		internal struct Information
		{
			public string TicketToWrite;
			public string Account;
			public string Name;
			public string Path;
			public Guid SiteId;
			public string Profile;

			/// <summary>
			/// TicketToWrite is not part of the password input. The other fields are joined with
			/// '|'.
			/// </summary>
			public readonly string GeneratePassword() => BasicUser.GeneratePassword(new[] { this.Account, this.Name, this.Path, this.SiteId.ToString(), this.Profile }.Join('|'));
		}
	}
}
