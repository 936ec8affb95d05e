using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Pelnotro.Native;

/// <summary>What this computer may do right now, as <see cref="PelnotroCloud.Access"/> found it.</summary>
public sealed record AppAccess(AccessState State, string Message, LicenseClaims? Claims = null, string Plan = "",
    PlanEntitlements? Entitlements = null)
{
    /// <summary>Only a verified, unexpired licence for this device opens the app.</summary>
    public bool Allowed => State == AccessState.Ready;
}

/// <summary>The facts a verified licence carries: the device it was issued to, the plan and what it
/// includes until <see cref="PlanEndsAt"/>, and when the licence itself must be renewed.</summary>
public sealed record LicenseClaims(Guid DeviceId, string Plan, DateTimeOffset? PlanEndsAt,
    PlanEntitlements Entitlements, DateTimeOffset ExpiresAt)
{
    /// <summary>The plan in force at <paramref name="now"/>: once a paid plan has ended, the device
    /// falls back to Free, whose entitlements are <see cref="PlanEntitlements.Unlimited"/>.</summary>
    public (string Plan, PlanEntitlements Entitlements) EffectiveAt(DateTimeOffset now) =>
        PlanEndsAt is { } end && now >= end ? ("free", PlanEntitlements.Unlimited) : (Plan, Entitlements);
}

/// <summary>A licence that cannot be used; the message "expired" marks one that ran out.</summary>
public sealed class LicenseException(string message) : Exception(message);

/// <summary>
/// Checks a licence: a JWT signed with Ed25519 ("EdDSA") whose payload names the device
/// ("deviceId"), the plan ("plan", "planEndsAt" in Unix seconds, "entitlements") and the licence
/// expiry ("exp" in Unix seconds). The signature is checked before anything in the payload is used.
/// </summary>
public sealed class LicenseVerifier(byte[] publicKey)
{
    /// <summary>
    /// The verifier the app uses. The server's public key is not part of this source, so it holds
    /// no key and every licence fails its signature check.
    /// </summary>
    public static LicenseVerifier Production { get; } = new([]);

    private readonly Ed25519PublicKeyParameters? key =
        publicKey.Length == Ed25519PublicKeyParameters.KeySize ? new(publicKey) : null;

    private sealed record Payload(Guid DeviceId, string? Plan, long? PlanEndsAt, PlanEntitlements? Entitlements, long? Exp);

    public LicenseClaims Verify(string jwt, DateTimeOffset now)
    {
        var parts = jwt.Trim().Split('.');
        if (parts.Length != 3) throw new LicenseException("The saved licence could not be read.");
        LicenseClaims claims;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (key is null || header.RootElement.GetProperty("alg").GetString() != "EdDSA"
                || !Signed(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2])))
                throw new LicenseException("The saved licence does not carry a valid PELNOTRO signature.");
            var payload = JsonSerializer.Deserialize<Payload>(Base64Url.DecodeFromChars(parts[1]), JsonSerializerOptions.Web);
            if (payload?.Exp is not { } exp) throw new LicenseException("The saved licence has no expiry.");
            claims = new LicenseClaims(payload.DeviceId, payload.Plan ?? "",
                payload.PlanEndsAt is { } end ? DateTimeOffset.FromUnixTimeSeconds(end) : null,
                payload.Entitlements is { Features: not null } entitlements ? entitlements : PlanEntitlements.Unlimited,
                DateTimeOffset.FromUnixTimeSeconds(exp));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException
            or KeyNotFoundException or ArgumentException)
        {
            throw new LicenseException("The saved licence could not be read.");
        }
        if (now >= claims.ExpiresAt) throw new LicenseException("expired");
        return claims;
    }

    private bool Signed(byte[] data, byte[] signature)
    {
        var signer = new Ed25519Signer();
        signer.Init(false, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }
}
