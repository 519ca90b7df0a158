/*
 * Creates a local test site whose name gets a second-resolution local timestamp, so runs in
 * different seconds get distinct monikers, then creates it synchronously with a marked caption and
 * an empty site id.
 */
using Valsadex.NonAsyncApi;

namespace Valsadex;

internal static class TestSite
{
		public static Moniker Create(string name)
																	{	var	timestamp = DateTimeOffset.Now.ToString("yyyyMMddTHHmmss");
																		var moniker = LocalFolder.GetTestMoniker(name + "-" + timestamp);
																		Console.WriteLine($"Creating test site: {moniker}...");
																		moniker.Create("«.valsadex-test» " + name, Guid.Empty);
																		return moniker;
																	}
}
