/*
 * Secure storage that keeps nothing: reads always yield null, and writes and removals do nothing.
 */
namespace Valsadex;

internal class VoidSecureStorage : ISecureStorage
{
		public Task<string?> GetAsync(string id)
														=> Task.FromResult<string?>(null);
		public void Remove(string id)			{}
		public void RemoveAll()					{}
		public Task SetAsync(string id, string _)
														=> Task.CompletedTask;
}
