using System.Diagnostics;
using System.Text.RegularExpressions;
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>Starts one of the Python stand-ins under stubs/ and reads the loopback address it prints.</summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    public string Url { get; }

    public StandIn(string script, params string[] args)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs"))) root = root.Parent!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(root.FullName, "stubs", script));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        string? line;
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

public class CloudStandInTests
{
    [Fact]
    public async Task SignInShowsTheCodeThenEndsInTheRefusalAndStaysSignedOut()
    {
        using var server = new StandIn("cloud-server/server.py", "0");
        var data = Directory.CreateTempSubdirectory().FullName;
        using var store = new RunStore(data);
        store.SavePreference("pelnotroServer", server.Url);
        var cloud = new PelnotroCloud(store, new SecretStore(data, fileOnly: true), new HttpClient());
        var code = "";

        var error = await Assert.ThrowsAsync<PelnotroCloudException>(() =>
            cloud.SignInAsync(" someone@example.com ", null, false, "1.0.0", shown => code = shown, CancellationToken.None));

        Assert.Equal("license_unavailable", error.Code);
        Assert.Contains("no licence", error.Message);
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", code);
        Assert.False(File.Exists(Path.Combine(data, "pelnotro-account.json")));
        Assert.False(File.Exists(Path.Combine(data, "pelnotro-license.jwt")));
        Assert.Equal(AccessState.SignedOut, cloud.Access().State);
    }
}
