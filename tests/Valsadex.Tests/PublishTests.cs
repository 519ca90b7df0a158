using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Valsadex.NonAsyncApi;

namespace Valsadex.Tests;

public class PublishTests
{
    [Fact]
    public void PublishWritesTheSiteAndItsFingerprintThenSkipsUntilForced()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var (exit, output) = cli.Run("publish", "Shop", "*");
        Assert.Equal(0, exit);
        var fingerprint = System.Text.RegularExpressions.Regex.Match(output, @"Writing 'Shop\.v1\.0\.0\.valsadex-site\.bin'\.* \(Fingerprint:([^)]+)\)").Groups[1].Value;
        Assert.NotEmpty(fingerprint);
        Assert.Contains("Writing 'Shop.v1.0.0.valsadex-site.txt'", output);
        Assert.EndsWith("ok\n", output);
        var txt = cli.Read("Shop.v1.0.0.valsadex-site.txt");
        Assert.Contains("SiteName:\"Shop\"", txt);
        Assert.Contains("Version:1.0.0", txt);
        Assert.Contains("Timestamp:", txt);
        Assert.Contains(fingerprint, txt);

        Assert.Contains("Shop.v1.0.0.valsadex-site.bin is up to date", cli.Run("publish", "Shop", "*").Output);
        Assert.Contains("Writing 'Shop.v1.0.0.valsadex-site.bin'", cli.Run("publish", "-force", "Shop", "*").Output);
    }

    private sealed class FileStreamMoniker(string file) : StreamMoniker(typeof(ReadonlyStreamStorage), "files", "Shop", Reaches.Private)
    {
        public override Task<Stream> GetStreamAsync() => Task.FromResult<Stream>(File.OpenRead(file));
    }

    /// <summary>Loads an assembly named <paramref name="name"/> that holds <paramref name="bytes"/> as the resource <paramref name="resource"/>.</summary>
    private static void LoadResourceAssembly(string name, string resource, byte[] bytes)
    {
        var metadata = new MetadataBuilder();
        metadata.AddAssembly(metadata.GetOrAddString(name), new Version(1, 0), default, default, default, AssemblyHashAlgorithm.None);
        metadata.AddModule(0, metadata.GetOrAddString(name + ".dll"), metadata.GetOrAddGuid(Guid.NewGuid()), default, default);
        metadata.AddTypeDefinition(default, default, metadata.GetOrAddString("<Module>"), default, MetadataTokens.FieldDefinitionHandle(1), MetadataTokens.MethodDefinitionHandle(1));
        metadata.AddManifestResource(ManifestResourceAttributes.Public, metadata.GetOrAddString(resource), default, 0);
        var resources = new BlobBuilder();
        resources.WriteInt32(bytes.Length);
        resources.WriteBytes(bytes);
        var image = new BlobBuilder();
        new ManagedPEBuilder(PEHeaderBuilder.CreateLibraryHeader(), new MetadataRootBuilder(metadata), new BlobBuilder(), managedResources: resources).Serialize(image);
        Assembly.Load(image.ToArray());
    }

    [Fact]
    public async Task ThePublishedSiteIsReadBackThroughEachMonikerTwice()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        Assert.Equal(0, cli.Run("publish", "Shop", "*").Exit);
        var file = Path.Combine(cli.Folder, "Shop.v1.0.0.valsadex-site.bin");
        LoadResourceAssembly("PublishedSites", "Valsadex.Shop.valsadex-site.bin", File.ReadAllBytes(file));

        SiteTests.Host();
        ReadonlyStreamStorage.Register();
        foreach (var moniker in new Moniker[] { new UriMoniker(new Uri(file).AbsoluteUri), new FileStreamMoniker(file), new EmbeddedResourceMoniker("PublishedSites", "Shop") })
            for (var reconnect = 0; reconnect < 2; reconnect++)
            {
                using var connection = moniker.Connect(default, (BasicUser.Credentials)"Valsadex");
                using var tx = connection.CreateTx();
                var models = (await tx.Items.FindItemsAsync<Model>(".*", 1)).Select(m => m.Name).ToList();
                Assert.Equal(new[] { "Core", "Shop" }, models.Order());
                var shop = Assert.Single(await tx.Items.FindItemsAsync<SiteModel>(".*", 1));
                var entities = (await shop.FindItemsAsync<EntityModel>(".*", Strategy.Deep)).Select(e => e.Name).ToList();
                Assert.Contains("Customer", entities);
                Assert.Contains("Favourite", entities);
            }
    }

    [Fact]
    public void PublishRefusesWarningsAndNeedsSources()
    {
        using var cli = new Cli().With("BrokenWarning.valsadex");
        var (exit, output) = cli.Run("publish", "BrokenWarning");
        Assert.Equal(2, exit);
        Assert.Contains("Failed to parse BrokenWarning.valsadex.", output);
        Assert.Contains("Warning:", output);
        Assert.Contains("Please specify one or more .valsadex source files.", cli.Run("publish").Output);
    }
}
