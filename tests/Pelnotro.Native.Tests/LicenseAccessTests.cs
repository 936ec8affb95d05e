/*
 * Each test instance makes its own Ed25519 key pair and signs licence tokens with BouncyCastle.
 * SignIn writes a device secret, an account and, optionally, a licence into the temporary
 * directory. Access() is then checked for each case: signed out, missing licence, foreign signer,
 * valid, ended plan, expired, other device and altered payload. Cloud() injects the test's
 * verifier and a fixed clock, so expiry and plan end are judged against Now, not the real time.
 */
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>The app gate: PelnotroCloud.Access() over a temporary data directory. Licences are
/// signed with a key pair made here, which only a verifier built by the test accepts.</summary>
public sealed class LicenseAccessTests : IDisposable
{
    /// <summary>
    /// Every licence expiry and plan end here is an offset from this instant, and Cloud() reports
    /// it as the current time.
    /// </summary>
    static readonly DateTimeOffset Now = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
    readonly string dir = Directory.CreateTempSubdirectory("pelnotro-licence-").FullName;
    readonly Guid device = Guid.NewGuid();
    readonly Ed25519PrivateKeyParameters signingKey;
    readonly LicenseVerifier verifier;
    readonly RunStore store;

    public LicenseAccessTests()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        signingKey = (Ed25519PrivateKeyParameters)pair.Private;
        verifier = new LicenseVerifier(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
        store = new RunStore(dir);
    }

    public void Dispose()
    {
        store.Dispose();
        Directory.Delete(dir, recursive: true);
    }

    PelnotroCloud Cloud() =>
        new(store, new SecretStore(dir, fileOnly: true), new HttpClient()) { Verifier = verifier, Clock = () => Now };

    /// <summary>
    /// Stores the device secret under PelnotroCloud.SecretKey and an account for this test's
    /// device. Passing null leaves out the licence file, which Access then reports as Invalid.
    /// </summary>
    void SignIn(string? license)
    {
        new SecretStore(dir, fileOnly: true).Set(PelnotroCloud.SecretKey, "device-secret");
        RunStore.WriteJson(Path.Combine(dir, "pelnotro-account.json"),
            new PelnotroAccount("https://cloud.example", device, "a@example.com", "A", "pro", Now));
        if (license is not null) File.WriteAllText(Path.Combine(dir, "pelnotro-license.jwt"), license);
    }

    /// <summary>
    /// Builds a compact JWT: a base64url header and payload joined by a dot, followed by a dot and
    /// the Ed25519 signature. When planEnds is omitted, planEndsAt is serialized as null.
    /// </summary>
    string License(Guid deviceId, DateTimeOffset expires, DateTimeOffset? planEnds = null)
    {
        static string Part(byte[] bytes) => Base64Url.EncodeToString(bytes);
        var header = Part(JsonSerializer.SerializeToUtf8Bytes(new { alg = "EdDSA", typ = "JWT" }));
        var payload = Part(JsonSerializer.SerializeToUtf8Bytes(new
        {
            deviceId, plan = "pro", planEndsAt = planEnds?.ToUnixTimeSeconds(), exp = expires.ToUnixTimeSeconds(),
            entitlements = new { maxDevices = 3, features = new Dictionary<string, bool> { ["automaticLoops"] = true } }
        }));
        var signer = new Ed25519Signer();
        signer.Init(true, signingKey);
        // The signature covers exactly the ASCII text header.payload, so changing either part
        // afterwards breaks verification.
        var signed = Encoding.ASCII.GetBytes(header + "." + payload);
        signer.BlockUpdate(signed, 0, signed.Length);
        return header + "." + payload + "." + Part(signer.GenerateSignature());
    }

    [Fact]
    public void SignedOutWithoutAnAccount()
    {
        var access = Cloud().Access();
        Assert.Equal(AccessState.SignedOut, access.State);
        Assert.False(access.Allowed);
    }

    [Fact]
    public void MissingLicenceIsInvalid()
    {
        SignIn(null);
        Assert.Equal(AccessState.Invalid, Cloud().Access().State);
    }

    [Fact]
    public void ProductionVerifierRefusesALicenceSignedHere()
    {
        SignIn(License(device, Now.AddDays(14)));
        // The app's own cloud: no Verifier given, so LicenseVerifier.Production checks the licence.
        var access = new PelnotroCloud(store, new SecretStore(dir, fileOnly: true), new HttpClient()) { Clock = () => Now }.Access();
        Assert.Equal(AccessState.Invalid, access.State);
        Assert.False(access.Allowed);
        Assert.EndsWith("Sign in again.", access.Message);
    }

    [Fact]
    public void ValidLicenceForThisDeviceIsReady()
    {
        SignIn(License(device, Now.AddDays(14)));
        var access = Cloud().Access();
        Assert.Equal(AccessState.Ready, access.State);
        Assert.True(access.Allowed);
        Assert.Equal("pro", access.Plan);
        Assert.True(access.Entitlements!.AutomaticLoops);
        Assert.StartsWith("Pro plan", access.Message);
    }

    [Fact]
    public void EndedPlanFallsBackToFree()
    {
        // The licence itself is good for 14 more days, but the plan ended a day before Now. Access
        // therefore stays Ready while the plan and entitlements fall to free.
        SignIn(License(device, Now.AddDays(14), planEnds: Now.AddDays(-1)));
        var access = Cloud().Access();
        Assert.Equal(AccessState.Ready, access.State);
        Assert.Equal("free", access.Plan);
        Assert.False(access.Entitlements!.AutomaticLoops);
    }

    [Fact]
    public void ExpiredLicenceIsExpired()
    {
        // An expiry just one second before Now already counts as expired.
        SignIn(License(device, Now.AddSeconds(-1)));
        var access = Cloud().Access();
        Assert.Equal(AccessState.Expired, access.State);
        Assert.False(access.Allowed);
    }

    [Fact]
    public void LicenceForAnotherDeviceIsInvalid()
    {
        // A new random GUID differs from the account's device, so even a correctly signed licence
        // is refused.
        SignIn(License(Guid.NewGuid(), Now.AddDays(14)));
        var access = Cloud().Access();
        Assert.Equal(AccessState.Invalid, access.State);
        Assert.Contains("another device", access.Message);
    }

    [Fact]
    public void TamperedLicenceIsInvalid()
    {
        // Only the payload is rewritten (pro becomes team); the original header and signature are
        // kept, so the signature check is what must reject it.
        var parts = License(device, Now.AddDays(14)).Split('.');
        var forged = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(
            Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Replace("\"pro\"", "\"team\"")));
        SignIn(parts[0] + "." + forged + "." + parts[2]);
        Assert.Equal(AccessState.Invalid, Cloud().Access().State);
    }
}
