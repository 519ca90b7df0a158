// A stand-in for a cloud storage (stubs/Stubs.csproj), referenced by examples/ClientApp and the tests, not part of valsadex.
// Its cloud is the folder ValsadexCloud beside LocalFolder.Root on this machine: a folder per account
// (Private and Shared reach), sign-in tickets that name their account, and public shares that any account can read.
// Only what inviting another user to a site calls: sign-in, uploads to a path, public shares.
using System.Security;

namespace Valsadex
{
	public class CloudFolder : LocalFolder
	{
		public static string Cloud => Path.Combine(Path.GetDirectoryName(Root), "ValsadexCloud");

		public static new void Register() => RegisterStorage(typeof(CloudFolder));

		private string account;

		public override (string, string) Authorizee => (account, account);

		protected override string ValsadexPath => Path.Combine(Cloud, account, "Private");
		protected override string SharedPath => Path.Combine(Cloud, account, "Shared");
		protected override Task<string> OnAuthorizeAsync(string ticket) => SignInAsync(ticket, Moniker.Account);
		protected override Task<string> OnAuthorizeSharedAsync(string ticket) => SignInAsync(ticket, Moniker.Account);
		protected override Task UploadAsync(string name, byte[] content, params string[] path) => WriteAsync(name, content, path);
		protected override Task<string> CreatePublicShareAsync(string name, params string[] path) => ShareAsync(name, path);
		protected override Task<byte[]> ReadPublicShareAsync(string shareId) => ReadShareAsync(shareId);

		protected override Task OnAuthorizeAsInviteeAsync(string ticket) => SignInAsync(ticket, null);

		// Keeps a valid ticket of the account, else issues a new one; without an account, the ticket's account signs in.
		private async Task<string> SignInAsync(string ticket, string account)
		{
			var tickets = Directory.CreateDirectory(Path.Combine(Cloud, "Tickets")).FullName;
			var holder = ticket != null && File.Exists(Path.Combine(tickets, ticket)) ? await File.ReadAllTextAsync(Path.Combine(tickets, ticket)) : null;
			if (account == null)
				account = holder ?? throw new SecurityException("The ticket is not valid.");
			else if (holder != account)
				await File.WriteAllTextAsync(Path.Combine(tickets, ticket = Guid.NewGuid().ToString("N")), account);
			this.account = account;
			return ticket;
		}

		private Task WriteAsync(string name, byte[] content, string[] path) => path.Length == 0
			? base.UploadAsync(name, content)
			: File.WriteAllBytesAsync(Path.Combine(Directory.CreateDirectory(Path.Combine([FolderPath, SubFolder, .. path])).FullName, name), content);

		// A public share is a file in the cloud's Shares folder that holds the path of the shared file.
		private async Task<string> ShareAsync(string name, string[] path)
		{
			var shareId = Guid.NewGuid().ToString("N");
			var shares = Directory.CreateDirectory(Path.Combine(Cloud, "Shares")).FullName;
			await File.WriteAllTextAsync(Path.Combine(shares, shareId), Path.Combine([FolderPath, SubFolder, .. path, name]));
			return shareId;
		}

		private static async Task<byte[]> ReadShareAsync(string shareId)
			=> await File.ReadAllBytesAsync(await File.ReadAllTextAsync(Path.Combine(Cloud, "Shares", shareId)));
	}
}
