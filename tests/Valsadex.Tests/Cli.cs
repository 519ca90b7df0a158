using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Valsadex.Tests;

/// <summary>
/// Runs the built <c>valsadex</c> program as a user does: in a folder of its own, with its own
/// <c>XDG_DATA_HOME</c> (where the local test sites are kept).
/// </summary>
public sealed class Cli : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("valsadex-cwd").FullName;
    public string DataHome { get; }

    /// <param name="dataHome">The <c>XDG_DATA_HOME</c> to run with; a new empty one when <see langword="null"/>.</param>
    public Cli(string dataHome = null)
        => (DataHome, ownsDataHome) = (dataHome ?? Directory.CreateTempSubdirectory("valsadex-data").FullName, dataHome == null);

    private readonly bool ownsDataHome;

    /// <summary>Copies sample files (from tests/samples) into <see cref="Folder"/>.</summary>
    public Cli With(params string[] samples)
    {
        foreach (var sample in samples)
            File.Copy(Path.Combine(AppContext.BaseDirectory, "samples", sample), Path.Combine(Folder, sample), true);
        return this;
    }

    public string Read(string name) => File.ReadAllText(Path.Combine(Folder, name));

    public void Write(string name, string text) => File.WriteAllText(Path.Combine(Folder, name), text);

    /// <summary>Rewrites a file in <see cref="Folder"/>; each pair replaces a text that must be there.</summary>
    public void Edit(string name, params (string Old, string New)[] replacements)
    {
        var text = Read(name);
        foreach (var (old, @new) in replacements)
        {
            Assert.Contains(old, text);
            text = text.Replace(old, @new);
        }
        Write(name, text);
    }

    public int CountTransactions(string site)
        => Run("transactions", site).Output.Split('\n').Count(l => Regex.IsMatch(l, @"^\d+ \d{4}-"));

    public (int Exit, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "valsadex.dll"));
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        psi.Environment["XDG_DATA_HOME"] = DataHome;
        using var process = Process.Start(psi)!;
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public string SitesRoot => Path.Combine(DataHome, "Valsadex");

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
        if (ownsDataHome)
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
    }
}

/// <summary>
/// The site <c>demo</c> deployed from Core and Shop once per test run; each test gets a fresh copy of it in a data home of its own.
/// </summary>
public static class DemoSite
{
    private static readonly Lazy<(Cli Cli, string Output)> deployed = new(() =>
    {
        var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cli.Dispose();
        var (exit, output) = cli.Run("deploy", "demo", "Core", "Shop");
        Assert.True(exit == 0, output);
        return (cli, output);
    });

    /// <summary>What the first <c>deploy demo Core Shop</c> printed.</summary>
    public static string Output => deployed.Value.Output;

    /// <summary>A <see cref="Cli"/> with the sources Core and Shop whose data home holds a fresh copy of the deployed site.</summary>
    public static Cli NewCli()
    {
        var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var sites = deployed.Value.Cli.SitesRoot;
        foreach (var file in Directory.EnumerateFiles(sites, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(cli.SitesRoot, Path.GetRelativePath(sites, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        return cli;
    }
}
