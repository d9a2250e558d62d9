using System.Diagnostics;

// Tests point HOME (and so the data folder) at temporary folders, which is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailSeek.Tests;

/// <summary>A temporary data folder for the settings, state and index of one test, and the
/// program run as a separate process.</summary>
public static class TestEnv
{
    /// <summary>Makes a new empty folder and points HOME at it for this process.</summary>
    public static string NewHome()
    {
        var dir = TempDir("home");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("HOME", dir);
        return dir;
    }

    public static string TempDir(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "mailseek-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The program as its own build left it: the copy beside the tests lacks what the
    /// web stand-ins referenced here take from their shared framework.</summary>
    static readonly string MseekDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "MailSeek.Cli", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "mseek.dll"));

    /// <summary>Runs <c>mseek</c> with HOME at <paramref name="home"/>; returns its exit code and output.</summary>
    public static (int Code, string Out, string Err) Mseek(string home, string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(MseekDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment.Remove("XDG_DATA_HOME");
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (stdin is not null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("mseek " + string.Join(' ', args)); }
        return (p.ExitCode, output.Result, error.Result);
    }
}
