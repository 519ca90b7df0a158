using Valsadex.NonAsyncApi;

namespace Valsadex.Tests;

public class Note : NamedItem
{
    public string Text;
    public Link<Note> Related;

    protected internal override Task OnCollectIssuesAsync(ICollection<Issue> issues)
    {
        if (string.IsNullOrEmpty(Text))
            issues.Warn("no text", this, nameof(Text));
        return base.OnCollectIssuesAsync(issues);
    }
}

public class Folder : NamedItem { }

public class TextLength : IGetValue<Note, double>
{
    public Func<Note, (bool Handled, double)> GetValue => note => (true, note.Text.Length);
}

public class TextLengths : Sum<Note, TextLength> { }

public class TextLengthStats : Stats<Note, TextLength> { }

/// <summary>
/// Local test sites made with the program's own classes (as <c>deploy</c> makes them), in a data home of this test process,
/// then read back by the program's commands.
/// </summary>
public class SiteTests
{
    private sealed class NoSecureStorage : ISecureStorage
    {
        public Task SetAsync(string key, string value) => Task.CompletedTask;
        public Task<string> GetAsync(string key) => Task.FromResult<string>(null);
        public void Remove(string key) { }
        public void RemoveAll() { }
    }

    private static readonly string DataHome = Directory.CreateTempSubdirectory("valsadex-sites").FullName;

    /// <summary>Sets up this process as a client app of local sites (once).</summary>
    internal static void Host() { }

    static SiteTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        LocalFolder.Register();
        CloudFolder.Register();
        Storage.SecureStorage = new NoSecureStorage();
        Connection.DeviceId = Environment.MachineName;
    }

    /// <summary>A new site with three transactions: +3, then +1 *1 -1, then +1.</summary>
    private static async Task<Moniker> CreateSiteAsync(string name)
    {
        var moniker = LocalFolder.GetTestMoniker(name);
        await moniker.CreateAsync("Test site " + name);
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var folder = await tx.Items.AddAsync(new Folder { Name = "F" });
            var a = await folder.AddAsync(new Note { Name = "a", Text = "A" });
            await folder.AddAsync(new Note { Name = "b", Text = "B", Related = Link.To(a) });
            await tx.CommitAsync();
        }
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var folder = await tx.Items.GetAsync<Folder>("F");
            var b = await folder.GetAsync<Note>("b");
            b.Text = "B2";
            await b.UpdateAsync();
            await folder.AddAsync(new Note { Name = "c", Text = "C" });
            var a = await folder.GetAsync<Note>("a");
            b.Related = null;
            await a.DeleteAsync();
            await tx.CommitAsync();
        }
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            await (await tx.Items.GetAsync<Folder>("F")).AddAsync(new Note { Name = "d", Text = "D" });
            await tx.CommitAsync();
        }
        return moniker;
    }

    [Fact]
    public async Task TransactionsListsEachCommitWithItsCounts()
    {
        await CreateSiteAsync("listed");
        using var cli = new Cli(DataHome);
        var (exit, output) = cli.Run("transactions", "listed");
        Assert.Equal(0, exit);
        var lines = output.Split('\n').Where(l => char.IsDigit(l.FirstOrDefault())).ToArray();
        Assert.Equal(4, lines.Length);
        Assert.Matches(@"^1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d \+\d+ \*\d+ -0$", lines[0]);
        Assert.Matches(@" \+5 \*\d+ -0$", lines[1]); // the two item types and the three items
        Assert.EndsWith(" +1 *1 -1", lines[2]);
        Assert.EndsWith(" +1 *0 -0", lines[3]);
    }

    [Fact]
    public async Task RollbackDropsLaterTransactionsAndTheirItems()
    {
        var moniker = await CreateSiteAsync("rolled");
        using var cli = new Cli(DataHome);
        Assert.Contains("No transaction number to roll back to!", cli.Run("rollback", "rolled").Output);
        var (exit, _) = cli.Run("rollback", "rolled", "2");
        Assert.Equal(0, exit);
        var lines = cli.Run("transactions", "rolled").Output.Split('\n').Where(l => char.IsDigit(l.FirstOrDefault())).ToArray();
        Assert.Equal(2, lines.Length);
        using var connection = moniker.Connect();
        using var tx = connection.CreateTx();
        var folder = await tx.Items.GetAsync<Folder>("F");
        Assert.Equal("A", (await folder.GetAsync<Note>("a")).Text);
        Assert.Equal("B", (await folder.GetAsync<Note>("b")).Text);
        Assert.Null(await folder.FindAsync<Note>("c"));
        Assert.Null(await folder.FindAsync<Note>("d"));
    }

    [Fact]
    public async Task DeleteRemovesTheSiteFolderAndSitesNoLongerListsIt()
    {
        await CreateSiteAsync("doomed");
        using var cli = new Cli(DataHome);
        Assert.Contains("    doomed\n", cli.Run("sites").Output);
        var (exit, output) = cli.Run("delete", "doomed");
        Assert.Equal(0, exit);
        Assert.Contains("Press Ctrl+C to cancel", output);
        Assert.False(Directory.Exists(Path.Combine(cli.SitesRoot, "doomed.test")));
        Assert.DoesNotContain("doomed", cli.Run("sites").Output);
        Assert.Contains("does not exist", cli.Run("delete", "nosuch").Output);
        Assert.Contains("'9x' is not a valid name for a test site.", cli.Run("delete", "9x").Output);
    }

    [Fact]
    public async Task LocalFolderListsItsSites()
    {
        await LocalFolder.GetTestMoniker("enumerated").CreateAsync("Enumerated");
        var sites = await Storage.EnumerateSitesAsync(nameof(LocalFolder), null).ToListAsync();
        Assert.Contains(sites, moniker => moniker.Name == "enumerated.test" && moniker.StorageType == typeof(LocalFolder));
    }

    [Fact]
    public async Task AnInviteeAcceptsFromItsOwnSiteAndWorksInTheInvitersSiteWithItsProfile()
    {
        var shared = new Moniker(typeof(CloudFolder), "alice", "shared", Moniker.Reaches.Shared);
        await shared.CreateAsync("Shared");
        string token = null;
        using (var connection = shared.Connect())
        using (var tx = connection.CreateTx())
        {
            var editor = await tx.Security.AddAsync(new Profile { Name = "editor" });
            await tx.Security.AddAsync(new Invitee { Profiles = [Link.To(editor)], RetrieveToken = t => token = t });
            await tx.CommitAsync();
        }
        var own = new Moniker(typeof(CloudFolder), "bob", "own", Moniker.Reaches.Private);
        await own.CreateAsync("Own");
        using (var connection = own.Connect())
        using (var tx = connection.CreateTx())
        {
            var invitation = await Invitation.OpenAsync(tx, token);
            await invitation.BeginAcceptAsync();
            await invitation.AcceptAsync();
            using var remote = await invitation.ConnectAsync();
            Assert.True(invitation.State == Invitation.States.Connected, invitation.Failure);
            Assert.Equal("alice (alice)", invitation.Inviter);
            using var remoteTx = remote.CreateTx();
            await remoteTx.Items.AddAsync(new Folder { Name = "from bob" });
            await remoteTx.CommitAsync();
        }
        using (var connection = shared.Connect())
        using (var tx = connection.CreateTx())
        {
            Assert.True((await tx.Security.GetAsync<StorageUser>("CloudFolder:bob")).IsInRole("editor"));
            Assert.True(Assert.Single(await tx.Security.FindItemsAsync<Invitee>(".*", 1)).IsDisabled);
            Assert.NotNull(await tx.Items.FindAsync<Folder>("from bob"));
        }
    }

    [Fact]
    public async Task CommittedItemsAndLinksAreReadBackByANewConnection()
    {
        var moniker = LocalFolder.GetTestMoniker("reload");
        await moniker.CreateAsync("Reload");
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var folder = await tx.Items.AddAsync(new Folder { Name = "F" });
            var a = await folder.AddAsync(new Note { Name = "a", Text = "A" });
            var b = await folder.AddAsync(new Note { Name = "b", Text = "B", Related = Link.To(a) });
            Assert.Equal("Items\\F\\b", b.GetExtendedIdentity());
            Assert.Equal(2, (await folder.FindItemsAsync(".*", 1)).Count());
            Assert.Single(await folder.FindItemsAsync("^a$", 1));
            await tx.CommitAsync();
        }
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var folder = await tx.Items.GetAsync<Folder>("F");
            var b = await folder.GetAsync<Note>("b");
            Assert.Equal("B", b.Text);
            var related = await b.Related.LazyTargetAsync(tx);
            Assert.Same(await folder.GetAsync<Note>("a"), related);
            await related.DeleteAsync();
            await Assert.ThrowsAsync<InvalidOperationException>(() => tx.CommitAsync());
        }
    }

    [Fact]
    public async Task CloneTreeCopiesDescendantsAndRedirectsTheirLinks()
    {
        var source = await CreateSiteAsync("original");
        var destination = LocalFolder.GetTestMoniker("copy");
        await destination.CreateAsync("Copy");
        using (var sourceConnection = source.Connect())
        using (var destinationConnection = destination.Connect())
        using (var sourceTx = sourceConnection.CreateTx())
        using (var destinationTx = destinationConnection.CreateTx())
        {
            var folder = await sourceTx.Items.GetAsync<Folder>("F");
            var b = await folder.GetAsync<Note>("b");
            b.Related = Link.To(await folder.GetAsync<Note>("c"));
            var copy = await folder.CloneTreeAsync(destinationTx.Items);
            Assert.Equal(3, (await copy.FindItemsAsync(".*", 0)).Count());
            Assert.Same(await copy.GetAsync<Note>("c"), (await copy.GetAsync<Note>("b")).Related.Target);
            await destinationTx.CommitAsync();
        }
        using var connection = destination.Connect();
        using var tx = connection.CreateTx();
        var copied = await (await tx.Items.GetAsync<Folder>("F")).GetAsync<Note>("b");
        Assert.Equal("Items\\F\\c", (await copied.Related.LazyTargetAsync(tx)).GetExtendedIdentity());
    }

    [Fact]
    public async Task IssuesAreCollectedFromTheItemsHooks()
    {
        var moniker = LocalFolder.GetTestMoniker("issues");
        await moniker.CreateAsync("Issues");
        using var connection = moniker.Connect();
        using var tx = connection.CreateTx();
        var folder = await tx.Items.AddAsync(new Folder { Name = "F" });
        await folder.AddAsync(new Note { Name = "silent" });
        await folder.AddAsync(new Note { Name = "told", Text = "T" });
        var issue = Assert.Single(await Issue.CollectIssuesRecursivelyAsync(folder));
        Assert.Equal(Issue.Levels.Warning, issue.Level);
        Assert.Equal("silent", ((Note)issue.Item).Name);
    }

    [Fact]
    public async Task BasicUserCredentialsAreCheckedAgainstTheHashedPassword()
    {
        var cache = LocalFolder.GetMoniker("credentials.temp");
        await cache.CreateAsync("Cache", default, false, (BasicUser.Credentials)"Valsadex", tx =>
        {
            ((BasicUser)tx.Connection.User).PasswordValidityDays = TimeSpan.MaxValue.Days;
            return Task.CompletedTask;
        });
        using (var connection = cache.Connect(default, (BasicUser.Credentials)"Valsadex"))
        {
            var user = Assert.IsType<BasicUser>(connection.User);
            Assert.Equal(User.AuthenticationOutcomes.Unauthenticated, await user.AuthenticateAsync("wrong"));
            using var tx = connection.CreateTx();
            var password = await (await tx.Security.GetAsync<BasicUser>("Valsadex")).FindAsync<BasicUser.Password>();
            Assert.DoesNotContain(BasicUser.GeneratePassword("Valsadex"), password.ContentSerialize());
        }
        Assert.ThrowsAny<Exception>(() => cache.Connect(default, (BasicUser.Credentials)"Valsadex:Wrong123!"));
        Assert.False(BasicUser.IsStrongPassword("abc", out var why));
        Assert.NotNull(why);
    }

    [Fact]
    public async Task ACommittedTransactionKeepsItsIndexWhenALaterOneIsRead()
    {
        var moniker = await CreateSiteAsync("history");
        using var connection = moniker.Connect();
        async Task<string> NotesAsync(uint txId) => string.Join(",", (await (await (await connection.GetCommittedTransactionAsync(txId))
            .Items.GetAsync<Folder>("F")).FindItemsAsync(".*", 1)).Select(i => i.Identity).Order());
        Assert.Equal("a,b", await NotesAsync(2));
        Assert.Equal("b,c,d", await NotesAsync(4));
        Assert.Equal("a,b", await NotesAsync(2));
    }

    [Fact]
    public async Task TheCreationTransactionOfAnItemIsFoundAfterLaterUpdates()
    {
        var moniker = await CreateSiteAsync("created");
        for (var i = 0; i < 2; i++)
        {
            using var connection = moniker.Connect();
            using var tx = connection.CreateTx();
            await (await tx.Items.GetAsync<Folder>("F")).UpdateAsync();
            await tx.CommitAsync();
        }
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var folder = await tx.Items.GetAsync<Folder>("F"); // added in transaction 2, updated in 6
            var b = await folder.GetAsync<Note>("b");           // the last item added in 2, updated in 3
            foreach (var handle in new[] { folder.Handle, b.Handle })
                Assert.Equal(2u, (await Task.Run(() => tx.GetCreationTxAsync(handle)).WaitAsync(TimeSpan.FromSeconds(10))).TxId);
        }
    }

    [Fact]
    public void IdentityQueriesDifferInTheirComparison()
    {
        Assert.NotEqual(new EqualIdentity(1, null, "a"), new EqualIdentity(1, null, "a", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Keeps what is thrown into it, where the thread pool would end the process.</summary>
    private sealed class ThrownInto : SynchronizationContext
    {
        public readonly List<Exception> Thrown = [];
        public override void Post(SendOrPostCallback callback, object state)
        {
            try { callback(state); }
            catch (Exception e) { lock (Thrown) Thrown.Add(e); }
        }
    }

    [Fact]
    public async Task FireAndForgetThrowsNothingOutOfAFailedOrCancelledAction()
    {
        var context = new ThrownInto();
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        TaskExtensions.FireAndForget(() => throw new InvalidOperationException("fired"));
        TaskExtensions.FireAndForget(() => { }, new CancellationToken(true));
        SynchronizationContext.SetSynchronizationContext(old);
        await Task.Delay(1000);
        Assert.Empty(context.Thrown);
    }

    [Fact]
    public async Task AggregatesFollowAnItemMovedIntoTheirScopeAndAValueUpdatedFromZero()
    {
        var moniker = LocalFolder.GetTestMoniker("aggregated");
        await moniker.CreateAsync("Aggregated");
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            await (await tx.Items.AddAsync(new Folder { Name = "Out" })).AddAsync(new Note { Name = "moved", Text = "abc" });
            await (await tx.Items.AddAsync(new Folder { Name = "In" })).AddAsync(new TextLengths { Name = "sum", Depth = 1 });
            var zeros = await tx.Items.AddAsync(new Folder { Name = "Zeros" });
            await zeros.AddAsync(new Note { Name = "zero", Text = "" });
            await zeros.AddAsync(new TextLengthStats { Name = "stats", Depth = 1 });
            await tx.CommitAsync();
        }
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var zero = await (await tx.Items.GetAsync<Folder>("Zeros")).GetAsync<Note>("zero");
            zero.Text = "12345";
            await zero.UpdateAsync();
            await tx.CommitAsync();
        }
        using (var connection = moniker.Connect())
        using (var tx = connection.CreateTx())
        {
            var inside = await tx.Items.GetAsync<Folder>("In");
            await (await (await tx.Items.GetAsync<Folder>("Out")).GetAsync<Note>("moved")).MoveToAsync(inside);
            var sum = await inside.GetAsync<TextLengths>("sum");
            Assert.Equal(3d, await sum.CalculateAsync());
            Assert.Equal(1u, sum.Count);
            var stats = await (await (await tx.Items.GetAsync<Folder>("Zeros")).GetAsync<TextLengthStats>("stats")).CalculateAsync();
            Assert.Equal((1u, 0u, 5d, 5d), (stats.Count, stats.ZeroCount, stats.Min, stats.Max));
        }
    }

    [Fact]
    public async Task SitesAreEnumeratedDownToTheGivenDepth()
    {
        await LocalFolder.GetTestMoniker("shallow").CreateAsync("Shallow");
        await new Moniker(typeof(LocalFolder), null, "deep.test", Moniker.Reaches.Private, "nested").CreateAsync("Deep");
        var names = (await Storage.EnumerateSitesAsync(nameof(LocalFolder), null, 0).ToListAsync()).Select(m => m.Name).ToList();
        Assert.Contains("shallow.test", names);
        Assert.DoesNotContain("deep.test", names);
        Assert.Contains("deep.test", (await Storage.EnumerateSitesAsync(nameof(LocalFolder), null).ToListAsync()).Select(m => m.Name));
    }

    [Fact]
    public async Task ALinkToADeletedItemStaysAsItIsWhenExternalized()
    {
        var moniker = await CreateSiteAsync("externalized");
        using var connection = moniker.Connect();
        using var tx = connection.CreateTx();
        var folder = await tx.Items.GetAsync<Folder>("F");
        var c = await folder.GetAsync<Note>("c");
        var link = new Link { Handle = c.Handle };
        await c.DeleteAsync();
        await link.ExternalizeAsync(tx);
        Assert.Equal(c.Handle, link.Handle);
    }

    [Fact]
    public async Task AFailedInvitationStepThrowsAndRecordsItsFailure()
    {
        var moniker = LocalFolder.GetTestMoniker("invited");
        await moniker.CreateAsync("Invited");
        using var connection = moniker.Connect();
        using var tx = connection.CreateTx();
        var invitation = await Invitation.OpenAsync(tx, "no-such-invitation");
        await Assert.ThrowsAnyAsync<Exception>(() => invitation.BeginAcceptAsync());
        Assert.Equal(Invitation.States.FailedToAccept, invitation.State);
        Assert.NotNull(invitation.Failure);
    }

    [Fact]
    public void GenericTypeNamesResolveThroughTheirDefinition()
    {
        Assert.Equal(typeof(List<Note>), StorableType.TypeFromText("System.Collections.Generic.List`1[[Valsadex.Tests.Note]]"));
        Assert.Equal(typeof(Dictionary<Note, Folder>),
            StorableType.TypeFromText("System.Collections.Generic.Dictionary`2[[Valsadex.Tests.Note],[Valsadex.Tests.Folder]]"));
    }

    internal sealed class Bag
    {
        public short Small;
        public ushort Unsigned;
        public HashSet<string> Set;
        public Queue<int> Queue;
        public Stack<int> Stack;
        public List<string> Names;
        public List<List<int>> Lists;
    }

    [Fact]
    public void TheSerializerReadsBackShortsSetsQueuesStacksAndEmptyElements()
    {
        var bag = new Bag { Small = -2, Unsigned = 3, Set = ["a", "b"], Queue = new([1, 2]), Stack = new([1, 2]), Names = ["a", null, "c"], Lists = [[1], []] };
        var copy = Serializer.Deserialize<Bag>(Serializer.Serialize(bag));
        Assert.Equal((bag.Small, bag.Unsigned), (copy.Small, copy.Unsigned));
        Assert.Equal(bag.Set, copy.Set);
        Assert.Equal(bag.Queue, copy.Queue);
        Assert.Equal(bag.Stack, copy.Stack);
        Assert.Equal(bag.Names, copy.Names);
        Assert.Equal(new List<int>[] { [1], null }, copy.Lists);
    }
}
