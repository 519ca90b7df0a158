using static Valsadex.Serializer;
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Valsadex
{
	/**************************************************************/
	/// <summary>
	/// A user who logs on with a name and a password. The password is kept as a salted hash in a child <see cref="Password"/> item.
	/// </summary>
	public partial class BasicUser : User

	{ /**********************************************************/
		/// <summary>The number of days a password stays valid unless <see cref="PasswordValidityDays"/> is set.</summary>
		public const int DefaultPasswordValidityDays = 180;

		private const int MinimumPasswordLength = 8;

		[Exclude]
		private string name;

		private int? v;

		/**********************************************************/
		/// <summary>The user name, which is the identity of the user.</summary>
		public string Name { get => name; set => name = value; }

		/// <summary>The number of days after which <see cref="AuthenticateAsync(string)"/> asks to renew the password (0 or less: never).</summary>
		public int PasswordValidityDays { get => v ?? DefaultPasswordValidityDays; set => v = value; }

		public override string Identity => Name;

		protected internal override void IdentityDeserialize(string identity) => Name = identity;

		public override string ToString() => Name;

		/**********************************************************/
		/// <summary>Sets a new password, which must be strong (see <see cref="IsStrongPassword(string, out string)"/>).</summary>
		public async Task SetPasswordAsync(string password)
		{ if (!IsStrongPassword(password, out var description))
				throw new SecurityException(description);

			var stored = await FindAsync<Password>().NoSync();
			if (stored == null)
			{ stored = new Password();
				stored.Set(password);
				await AddAsync(stored).NoSync();
			}
			else
			{ stored.Set(password);
				if (stored.IsAsRead)
					await stored.UpdateAsync().NoSync();
			}
		} // SetPasswordAsync()

		/**********************************************************/
		/// <summary>
		/// Checks <paramref name="password"/> against the stored hash. A correct password older than <see cref="PasswordValidityDays"/> gives
		/// <see cref="User.AuthenticationOutcomes.TimeToRenew"/>.
		/// </summary>
		public override async Task<AuthenticationOutcomes> AuthenticateAsync(string password = null)
		{ var stored = password == null ? null : await FindAsync<Password>().NoSync();
			if (stored == null || !stored.Verify(password))
				return AuthenticationOutcomes.Unauthenticated;

			// The age is compared in days, as adding PasswordValidityDays to a date may overflow (e.g. for TimeSpan.MaxValue.Days).
			var age = DateTimeOffset.UtcNow - stored.SetOn;
			return PasswordValidityDays > 0 && age.TotalDays > PasswordValidityDays
				? AuthenticationOutcomes.TimeToRenew
				: AuthenticationOutcomes.Authenticated;
		} // AuthenticateAsync()

		/**********************************************************/
		/// <summary>
		/// Whether <paramref name="password"/> has at least 8 characters of at least three kinds (lower case, upper case, digits, other).
		/// </summary>
		/// <param name="description">Why the password is not strong, or null.</param>
		public static bool IsStrongPassword(string password, out string description)
		{ if (string.IsNullOrEmpty(password) || password.Length < MinimumPasswordLength)
				description = $"A password must have at least {MinimumPasswordLength} characters.";
			else if (new Func<char, bool>[] { char.IsLower, char.IsUpper, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(password.Any) < 3)
				description = "A password must contain at least three of these: lower case letters, upper case letters, digits and other characters.";
			else
				description = null;
			return description == null;
		} // IsStrongPassword()

		/**********************************************************/
		/// <summary>Derives a strong password from <paramref name="seed"/>; the same seed always gives the same password.</summary>
		public static string GeneratePassword(string seed)
		{ var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed ?? string.Empty));
			var core = Convert.ToBase64String(hash, 0, 12).Replace('+', 'x').Replace('/', 'y');
			return $"Vx{core}-9";
		} // GeneratePassword()

		/**************************************************************/
		/// <summary>The name and the password with which a <see cref="BasicUser"/> logs on; default (empty) credentials log on as the storage owner.</summary>
		public struct Credentials

		{ public string Username { get; set; }

			public string Password { get; set; }

			public readonly bool AreEmpty => string.IsNullOrEmpty(Username) && string.IsNullOrEmpty(Password);

			/// <summary>Returns the exception that the use of these credentials would raise, or null if they are empty or complete.</summary>
			public readonly Exception GetException()
				=> AreEmpty ? null
				: string.IsNullOrWhiteSpace(Username) ? new ArgumentException("A user name is required.", nameof(Username))
				: Username.IndexOfAny(['\\', '|']) >= 0 ? new ArgumentException($"'{Username}' is not a valid user name.", nameof(Username))
				: string.IsNullOrEmpty(Password) ? new ArgumentException($"A password is required for '{Username}'.", nameof(Password))
				: null;

			/// <summary>
			/// Credentials written as <c>username:password</c>; a bare <c>username</c> gets the password <see cref="GeneratePassword(string)"/> derives from it.
			/// </summary>
			public static explicit operator Credentials(string usernameAndPassword)
			{ var (username, password) = usernameAndPassword.Separate(':');
				return new Credentials { Username = username, Password = password ?? GeneratePassword(username) };
			}

			public override readonly string ToString() => Username;
		} // BasicUser.Credentials

		/**************************************************************/
		/// <summary>The salted hash of the password of a <see cref="BasicUser"/>, kept as its single child.</summary>
		public class Password : SingleChild

		{ private const int Iterations = 100_000;

			public string Salt;
			public string Hash;
			public int Rounds;
			public DateTimeOffset SetOn;

			internal void Set(string password)
			{ var salt = RandomNumberGenerator.GetBytes(16);
				Salt = Convert.ToBase64String(salt);
				Rounds = Iterations;
				Hash = Convert.ToBase64String(Derive(password, salt, Rounds));
				SetOn = DateTimeOffset.UtcNow;
			}

			internal bool Verify(string password)
				=> Salt != null && Hash != null
				&& CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(Salt), Rounds), Convert.FromBase64String(Hash));

			private static byte[] Derive(string password, byte[] salt, int rounds)
				=> Rfc2898DeriveBytes.Pbkdf2(password, salt, rounds, HashAlgorithmName.SHA256, 32);
		} // BasicUser.Password

	} // BasicUser

} // Valsadex
