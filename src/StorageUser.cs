/*
 * Represents a user whose identity is a storage provider name and an account joined by a colon,
 * and who counts as authenticated without a password. IdentityDeserialize splits that text back
 * into the two fields. CreateAsAliasAsync adds a new user with the given profiles to the item's
 * transaction security. It updates the item first when IsAsRead holds and the item has no alias
 * yet, then aliases the user to the item.
 */
using static Valsadex.Serializer;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex
{
	/**************************************************************/
	public sealed partial class StorageUser : User

	{ /**********************************************************/
		[Exclude]
		public string Account;

		[Exclude]
		public string StorageProvider;

		/**********************************************************/
		public override string Identity => StorageProvider + ":" + Account;

		/**********************************************************/
		protected internal override void IdentityDeserialize (string identity)

		{ var (first, second) = identity.Separate(':');

			// A blank provider part is rejected with an exception. A blank account part is stored
			// as null rather than as empty or whitespace text.
			if (!String.IsNullOrWhiteSpace(first))
			{ StorageProvider = first;
				Account = !String.IsNullOrWhiteSpace(second) ? second : null;
			}
			else throw new ArgumentException("'" + identity + "' is not a valid storage user.");
		
		} // IdentityDeserialize()

		/**********************************************************/
		public override string ToString () => Identity;

		/**********************************************************/
		/// <summary>A storage user has been authorized by the storage already; no password is involved.</summary>
		public override Task<AuthenticationOutcomes> AuthenticateAsync (string password = null) => Task.FromResult(AuthenticationOutcomes.Authenticated);

		/**********************************************************/
		public static async Task<StorageUser> CreateAsAliasAsync(Item item, string storageProvider, string account, params Link<Profile>[] profiles)

		{ var user = await item.Transaction.Security.AddAsync(new StorageUser { Account = account, StorageProvider = storageProvider, Profiles = profiles.ToList() }).NoSync();

			if (item.IsAsRead && !item.HasAlias)
				await item.UpdateAsync().NoSync();

			await user.AliasWithAsync(item).NoSync();

			return user;
		}

	} // StorageUser

} // Valsadex
