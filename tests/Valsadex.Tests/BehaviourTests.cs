namespace Valsadex.Tests;

/// <summary>
/// Entity behaviours as a client app runs them: a site deployed and imported by <c>valsadex</c>, then the heartbeat of a
/// <see cref="Session"/> on it in this process (issue 13).
/// </summary>
public class BehaviourTests
{
    static BehaviourTests() => SiteTests.Host();

    /// <summary>Parses, deploys and imports the sample Flow as the site <paramref name="site"/>, with <paramref name="edits"/>.</summary>
    private static Cli Deploy(string site, params (string Old, string New)[] edits)
    {
        var cli = new Cli(Environment.GetEnvironmentVariable("XDG_DATA_HOME")).With("Flow.valsadex", "flow.valsadex-data");
        cli.Edit("Flow.valsadex", edits);
        foreach (var command in new[] { new[] { "parse", "Flow" }, ["deploy", site, "Flow"], ["import", site, "flow"] })
        {
            var (exit, output) = cli.Run(command);
            Assert.True(exit == 0, output);
        }
        return cli;
    }

    /// <summary>Beats the heartbeat of a session on <paramref name="site"/> until nothing more is beaten, commits, and exports the site.</summary>
    private static async Task<string> BeatAsync(Cli cli, string site)
    {
        using (var connection = await LocalFolder.GetTestMoniker(site).ConnectAsync(default, default))
        using (var session = await Session.CreateAsync(connection))
        {
            var beaten = new List<Item>();
            do beaten.Clear();
            while (await session.TriggerHeartbeatAsync(beaten) | beaten.Count > 0);
            if (session.IsDirty)
                await session.CommitAsync();
        }
        Assert.Equal(0, cli.Run("export", site, "out").Exit);
        return cli.Read("out.valsadex-data");
    }

    [Fact]
    public async Task TheHeartbeatRunsTheBehavioursOfImportedEntities()
    {
        using var cli = Deploy("flow");
        var data = await BeatAsync(cli, "flow");
        Assert.Contains("J1;1;done", data);
        Assert.Contains("J2;1;done", data);
    }

    [Fact]
    public async Task ATimedStepCompletesOnALaterHeartbeatAfterItsEntry()
    {
        using var cli = Deploy("timed", ("autoexecute", "autoexecute\n                entry: now() + time(00:00:02)"));
        Assert.Contains("J1;1;\n", await BeatAsync(cli, "timed"));
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.Contains("J1;1;done", await BeatAsync(cli, "timed"));
    }

    /// <summary>The job <paramref name="code"/> of a session on the site.</summary>
    private static async Task<Entity> JobAsync(Session session, string code)
        => (await (await session.Transaction.GetDeploymentAsync("valsadex.test/flow:Flow"))["Work"].FindItemsAsync<Entity>(".*", Strategy.Deep)).GetSingle(e => e.Name == code);

    [Fact]
    public async Task LoadedStepsReadTheirFieldsAndWaitForTheirPostponedEntry()
    {
        using var cli = Deploy("postponed", ("autoexecute", "autoexecute\n                entry: now() + time(00:00:02)"));
        Assert.Contains("J1;1;\n", await BeatAsync(cli, "postponed"));
        using var connection = await LocalFolder.GetTestMoniker("postponed").ConnectAsync(default, default);
        using var session = await Session.CreateAsync(connection);
        foreach (var code in new[] { "J1", "J2" })
        {
            var step = (await (await (await JobAsync(session, code)).FindBehaviourAsync()).FindLiveStepsAsync()).GetSingle();
            Assert.Equal(StepStages.Waiting, step["stage"]);
            step["entry"] = DateTimeOffset.Now.AddHours(1);
        }
        await Task.Delay(TimeSpan.FromSeconds(2));
        var beaten = new List<Item>();
        await session.TriggerHeartbeatAsync(beaten);
        Assert.Empty(beaten);
    }

    [Fact]
    public async Task TheHeartbeatPassesOverTheRequestOfAJobDeletedInTheSession()
    {
        using var cli = Deploy("deleted");
        using (var connection = await LocalFolder.GetTestMoniker("deleted").ConnectAsync(default, default))
        using (var session = await Session.CreateAsync(connection))
        {
            await (await JobAsync(session, "J1")).DeleteAsync();
            var beaten = new List<Item>();
            do beaten.Clear();
            while (await session.TriggerHeartbeatAsync(beaten) | beaten.Count > 0);
            await session.CommitAsync();
        }
        Assert.Equal(0, cli.Run("export", "deleted", "out").Exit);
        Assert.DoesNotContain("J1;", cli.Read("out.valsadex-data"));
        Assert.Contains("J2;1;done", cli.Read("out.valsadex-data"));
    }
}
