/*
 * Blocking wrappers over a moniker's async operations: each starts the async call and waits for it
 * through Await, passing default(bool) or a null connection where Await takes a value.
 */
namespace Valsadex.NonAsyncApi;

public static class MonikerExtensions
{
	public static bool Exists(this Moniker moniker)
														=> moniker.ExistsAsync().Await(default(bool));

	public static Connection Connect(this Moniker moniker, Guid siteId = default, BasicUser.Credentials credentials = default, params string[] profiles)
														=> moniker.ConnectAsync(siteId, credentials, profiles).Await(default(Connection)!);

	public static void Create(this Moniker moniker, string caption, Guid siteId = default, bool pinned = false, BasicUser.Credentials credentials = default, Func<Transaction, Task>? onCreateAsync = null)
													=> moniker.CreateAsync(caption, siteId, pinned, credentials, onCreateAsync).Await();
}
