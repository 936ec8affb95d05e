using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pelnotro.Native {
/// <summary>This device's PELNOTRO cloud account: sign-in, plan, and the signed licence that unlocks the
/// app. The sign-in secret and the licence are stored separately — the secret goes
/// through <see cref="SecretStore"/>, the licence is only a signed document that is verified
/// on every check.</summary>
public sealed class PelnotroCloud(RunStore store, SecretStore secrets, HttpClient http) {
    /// <summary>
    /// Used as the secret's name in SecretStore, so it must keep to CheckKey's rule: 1 to 80 ASCII
    /// letters, digits, '-', '.' or '_'.
    /// </summary>
    public const string SecretKey = "pelnotro-cloud-device";
    string Path => System.IO.Path.Combine(store.DataDirectory, "pelnotro-account.json");
    string LicensePath => System.IO.Path.Combine(store.DataDirectory, "pelnotro-license.jwt");
    public LicenseVerifier Verifier { get; init; } = LicenseVerifier.Production;
    /// <summary>Injectable clock so tests can exercise licence expiry deterministically.</summary>
    public Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>The cloud this device currently talks to. A stored preference wins; otherwise
    /// <c>PELNOTRO_CLOUD_URL</c> overrides the production default for local development.</summary>
    public string BaseUrl {
        get {
            var stored = store.ReadPreference("pelnotroServer");
            if (!string.IsNullOrEmpty(stored)) return stored;
            var env = Environment.GetEnvironmentVariable("PELNOTRO_CLOUD_URL");
            return string.IsNullOrEmpty(env) ? "https://cloud.example" : PelnotroCloudClient.Normalize(env);
        }
    }

    /// <summary>A client for an explicit server, falling back to the signed-in account's server
    /// and then to the current one.</summary>
    public PelnotroCloudClient Client(string? baseUrl = null) => new(http, baseUrl ?? Account?.BaseUrl ?? BaseUrl);

    /// <summary>
    /// Reread from disk on every access; nothing is cached, so each check sees the file as it is
    /// now.
    /// </summary>
    public PelnotroAccount? Account => RunStore.ReadJson<PelnotroAccount>(Path);
    /// <summary>
    /// A secret without an account file counts as absent, so removing the account file alone signs
    /// the device out.
    /// </summary>
    public string? Secret => Account is null ? null : secrets.Get(SecretKey);
    public bool SignedIn => Account is not null && Secret is not null;

    /// <summary>Everything the licence entitles right now. An expired licence shows as a distinct
    /// state, so a network outage never looks like the paywall swinging at random.</summary>
    public AppAccess Access() {
        // Checks run cheapest first: sign-in, then the licence file's presence, then signature and
        // expiry, then the device binding.
        if (!SignedIn || Account is not { } account)
            return new(AccessState.SignedOut, "Sign in to your PELNOTRO account to use PELNOTRO Agents Hub.");
        if (!File.Exists(LicensePath))
            return new(AccessState.Invalid, "Connect to the internet so PELNOTRO can download the licence for this computer.");
        var now = Clock();
        try {
            var claims = Verifier.Verify(File.ReadAllText(LicensePath), now);
            // A valid signature is not enough: the licence must name this account's device, so a
            // file copied from another computer is refused.
            if (claims.DeviceId != account.DeviceId)
                return new(AccessState.Invalid, "The saved licence belongs to another device. Sign in again.");
            var (plan, entitlements) = claims.EffectiveAt(now);
            return new(AccessState.Ready, $"{PlanName(plan)} plan · licence valid until {claims.ExpiresAt.LocalDateTime:g}", claims, plan, entitlements);
        } catch (LicenseException ex) when (ex.Message == "expired") {
            return new(AccessState.Expired, "Your PELNOTRO licence ran out because this computer has been offline too long. Connect to the internet and select Check again.");
        } catch (LicenseException ex) {
            return new(AccessState.Invalid, ex.Message + " Sign in again.");
        } catch (IOException ex) {
            return new(AccessState.Invalid, ex.Message);
        }
    }

    /// <summary>
    /// Known ids get fixed names; any other id has its first letter uppercased, so "team" shows as
    /// "Team", and an empty id shows as "Free".
    /// </summary>
    public static string PlanName(string plan) => plan switch {
        "pelnotro" => "PELNOTRO", "pro" => "Pro", "free" => "Free",
        _ => plan.Length == 0 ? "Free" : char.ToUpperInvariant(plan[0]) + plan[1..]
    };

    /// <summary>Persist a freshly issued licence after verifying it, atomically.</summary>
    LicenseClaims SaveLicense(string license, Guid deviceId) {
        // Verified before anything touches disk, so a licence that fails verification or names
        // another device never replaces the saved one.
        var claims = Verifier.Verify(license, Clock());
        if (claims.DeviceId != deviceId)
            throw new LicenseException("The server returned a licence for another device.");
        // A uniquely named temp file is moved over the target, so readers see either the old
        // licence or the whole new one. CreateNew never reuses an existing file, and on Unix the
        // file is owner read/write from creation.
        var temp = LicensePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Access = FileAccess.Write, Mode = FileMode.CreateNew };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try {
            using (var stream = new FileStream(temp, options)) {
                stream.Write(Encoding.ASCII.GetBytes(license));
                // Flushed to disk before the move so a crash cannot leave a renamed but empty
                // licence.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, LicensePath, overwrite: true);
        } finally {
            // The temp file remains only when writing or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return claims;
    }

    /// <summary>Device-code sign-in confirmed by e-mail: the app starts a device pairing, asks the
    /// server to send the sign-in e-mail, reports the user code, then polls until the device is
    /// confirmed or the pairing expires.</summary>
    public async Task<PelnotroAccount> SignInAsync(string email, string? name, bool acceptTerms,
        string appVersion, Action<string> started, CancellationToken token) {
        email = email.Trim();
        // After trimming: 3 to 320 characters, at least one '@', and no whitespace anywhere.
        if (email.Length is < 3 or > 320 || !email.Contains('@') || email.Any(char.IsWhiteSpace))
            throw new ArgumentException("Enter your e-mail address.");
        var client = Client(BaseUrl);
        var pairing = await client.StartDeviceAsync(Environment.MachineName + " · PELNOTRO Native", appVersion, token);
        await client.SendSignInEmailAsync(email, pairing.DeviceCode, name?.Trim(), acceptTerms, token);
        started(pairing.UserCode);
        var deadline = DateTimeOffset.UtcNow.AddSeconds(pairing.ExpiresIn);
        // Polls no faster than every 2 seconds, even if the server sends a smaller interval or 0.
        var interval = Math.Max(2, pairing.Interval);
        while (DateTimeOffset.UtcNow < deadline) {
            // Waits before the first poll; cancelling the token ends the loop with an exception
            // from the delay.
            await Task.Delay(TimeSpan.FromSeconds(interval), token);
            var result = await client.PollDeviceAsync(pairing.DeviceCode, token);
            // No tokens yet means the e-mail is not confirmed, so polling goes on until the
            // deadline.
            if (result is not { } tokens) continue;
            // Order matters: the licence is verified and saved first, the secret next, the account
            // file last. The account file is what marks the device signed in, so a failure before
            // that write leaves it signed out.
            var claims = SaveLicense(tokens.License, tokens.DeviceId);
            secrets.Set(SecretKey, tokens.Secret);
            var account = await DescribeAsync(client, tokens.Secret, tokens.DeviceId, email, claims, token);
            RunStore.WriteJson(Path, account = account with { SignedInAt = DateTimeOffset.Now });
            return account;
        }
        throw new PelnotroCloudException("expired_token", "The sign-in e-mail expired. Start again.", 0);
    }

    /// <summary>Name, plan and limits from the server. A server that answers Not Found degrades to
    /// licence facts plus the e-mail the user typed instead of a sign-in error.</summary>
    static async Task<PelnotroAccount> DescribeAsync(PelnotroCloudClient client, string secret, Guid deviceId,
        string email, LicenseClaims claims, CancellationToken token) {
        try {
            return await client.AccountAsync(secret, token);
        } catch (PelnotroCloudException ex) when (ex.Status == HttpStatusCode.NotFound) {
            // Name stays empty; plan, plan end (round-trip "O" format) and device limit come from
            // the verified licence.
            return new PelnotroAccount(client.BaseUrl, deviceId, email, Name: "", claims.Plan, DateTimeOffset.Now) {
                PlanEndsAt = claims.PlanEndsAt?.ToString("O"),
                DevicesLimit = claims.Entitlements.MaxDevices,
                CheckedAt = DateTimeOffset.Now
            };
        }
    }

    /// <summary>Renew the licence and refresh everything it carries. A server that no longer knows
    /// this device (revoked) or account forgets the sign-in rather than retrying forever.</summary>
    public async Task<PelnotroAccount> RefreshAsync(CancellationToken token) {
        var (account, secret) = Current();
        var client = Client(account.BaseUrl);
        try {
            var license = await client.RefreshLicenseAsync(secret, token);
            var claims = SaveLicense(license, account.DeviceId);
            // SignedInAt keeps the original sign-in time, and the plan always comes from the
            // licence just saved rather than from the server's description.
            var refreshed = (await DescribeAsync(client, secret, account.DeviceId, account.Email, claims, token)) with {
                SignedInAt = account.SignedInAt, Plan = claims.Plan
            };
            // An empty e-mail from the server keeps the one already stored.
            if (refreshed.Email.Length == 0) refreshed = refreshed with { Email = account.Email };
            RunStore.WriteJson(Path, refreshed);
            return refreshed;
        } catch (PelnotroCloudException ex) when (ex.Code is "device_revoked" or "account_disabled") {
            Forget();
            throw;
        }
    }

    public async Task SignOutAsync(CancellationToken token) {
        // The server is told only when both the account and its secret are present.
        if (Account is { } account && Secret is { } secret) {
            // Only PelnotroCloudException is ignored here; any other exception propagates before
            // Forget runs.
            try { await Client(account.BaseUrl).SignOutAsync(secret, token); }
            catch (PelnotroCloudException) { /* revocation is best-effort; local forget is what the user asked for */ }
        }
        Forget();
    }

    /// <summary>The account's own e-mail is the confirmation for deleting it.</summary>
    public async Task DeleteAccountAsync(string confirmEmail, CancellationToken token) {
        var (account, secret) = Current();
        // Compared ordinally, ignoring case, after trimming; the trimmed text is what the server
        // receives.
        if (!string.Equals(confirmEmail.Trim(), account.Email, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Type the e-mail address of this PELNOTRO account to confirm.");
        try {
            await Client(account.BaseUrl).DeleteAccountAsync(secret, confirmEmail.Trim(), token);
        } catch (PelnotroCloudException ex) when (ex.Status == HttpStatusCode.NotFound) {
            // A server without this request; say that plainly instead of reporting a server fault.
            throw new PelnotroCloudException("unsupported",
                "This PELNOTRO server cannot delete accounts from the app yet. Update the server, then try again.", ex.Status);
        }
        // Reached only when the server accepted the deletion; any failure keeps the local sign-in.
        Forget();
    }

    /// <summary>The signed-in account and its secret, or an error asking the user to sign in.</summary>
    public (PelnotroAccount Account, string Secret) Current() {
        if (Account is not { } account || Secret is not { } secret)
            throw new InvalidOperationException("Sign in to your PELNOTRO account first.");
        return (account, secret);
    }

    void Forget() {
        // The secret goes first: once it is gone SignedIn is false, even if deleting either file
        // then throws.
        secrets.Delete(SecretKey);
        if (File.Exists(Path)) File.Delete(Path);
        if (File.Exists(LicensePath)) File.Delete(LicensePath);
    }
}
}
