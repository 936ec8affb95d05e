/*
 * Immutable records carry account, sign-in, provider, token and server-status data, and an
 * exception type pairs an error code with an HTTP status. Account plan and device-quota details
 * are init-only extras outside the positional constructor.
 */
using System.Net;

namespace Pelnotro.Native;

public sealed record PelnotroAccount(
    string BaseUrl,
    Guid DeviceId,
    string Email,
    string Name,
    string Plan,
    DateTimeOffset SignedInAt)
{
    public string? PlanEndsAt { get; init; }
    public int DevicesActive { get; init; }
    public int DevicesLimit { get; init; }
    public DateTimeOffset? CheckedAt { get; init; }
}

public sealed record DeviceStart(string DeviceCode, string UserCode, int Interval, int ExpiresIn);
public sealed record IntegrationStart(string AuthorizeUrl, string PollCode, int Interval, int ExpiresIn);
public sealed record CloudProvider(string Id, string Name, bool Browser);
public sealed record CloudTokens(string AccessToken, string RefreshToken, int? ExpiresIn);
public sealed record PelnotroServerStatus(bool RegistrationOpen, string? Maintenance);

/// <summary>
/// Status is zero when not supplied. The type derives from InvalidOperationException, so handlers
/// for that base type also catch it.
/// </summary>
public sealed class PelnotroCloudException(string code, string message, HttpStatusCode status = 0) : InvalidOperationException(message)
{
    public string Code { get; } = code;
    public HttpStatusCode Status { get; } = status;
}
