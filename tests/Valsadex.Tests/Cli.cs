using System.Diagnostics;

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

    public (int Exit, string Output) Run(params string[] args) => RunWithInput(null, args);

    public (int Exit, string Output) RunWithInput(string input, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "valsadex.dll"));
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        psi.Environment["XDG_DATA_HOME"] = DataHome;
        using var process = Process.Start(psi)!;
        if (input != null)
            process.StandardInput.Write(input);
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
