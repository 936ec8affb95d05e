using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Pelnotro.Native.Tests;

/// <summary>Starts one of the Python stand-ins under stubs/ and reads the loopback address it prints.</summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    public string Url { get; }

    /// <summary>The repository's root: the first folder above the tests that holds stubs/bin.</summary>
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "bin"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>Puts stubs/bin first on PATH and, unless set, an empty data directory in PELNOTRO_NATIVE_DATA_DIR.</summary>
    public static void OnPath()
    {
        var stubs = Path.Combine(Root, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The prefix check stops repeated calls from adding stubs/bin to PATH a second time.
        if (!path.StartsWith(stubs + Path.PathSeparator)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        if (Environment.GetEnvironmentVariable("PELNOTRO_NATIVE_DATA_DIR") is null)
            Environment.SetEnvironmentVariable("PELNOTRO_NATIVE_DATA_DIR", Directory.CreateTempSubdirectory("pelnotro-data-").FullName);
    }

    public StandIn(string script, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "stubs", script));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // Standard error is read asynchronously and discarded, so the script cannot stall on a
        // full error pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        string? line;
        // Output lines before the first URL are skipped. If output ends without one, the
        // constructor throws below.
        while ((line = process.StandardOutput.ReadLine()) is not null)
        {
            var match = Regex.Match(line, @"http://127\.0\.0\.1:\d+");
            if (match.Success) { Url = match.Value; return; }
        }
        throw new InvalidOperationException("The stand-in " + script + " did not start.");
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
