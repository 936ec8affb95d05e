/*
 * Runs PelnotroCloud.SignInAsync against the cloud server script that StandIn starts, using a
 * temporary data directory and a file-only SecretStore. The sign-in must report a code through its
 * callback and then fail with license_unavailable. It must leave no account or licence file
 * behind, so Access still reports SignedOut.
 */
using System.Diagnostics;
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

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
        // code starts empty and only the callback sets it, so this also proves the callback ran
        // before the refusal.
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", code);
        Assert.False(File.Exists(Path.Combine(data, "pelnotro-account.json")));
        Assert.False(File.Exists(Path.Combine(data, "pelnotro-license.jwt")));
        Assert.Equal(AccessState.SignedOut, cloud.Access().State);
    }
}
