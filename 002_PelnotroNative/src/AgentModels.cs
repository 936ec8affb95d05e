using System.Text.Json;

namespace Pelnotro.Native;

public sealed record ConnectionCheck(DateTimeOffset At, bool Ok, string Detail);

public sealed record ConnectionStatus(Agent Agent, ConnectionState State, string Version, string Detail, ConnectionCheck? LastCheck = null)
{
    // Freebuff is an unofficial wrapper whose authentication has no clean headless check; the other
    // CLIs answer a one-shot prompt.
    public string Summary => State == ConnectionState.NotInstalled
        ? "Not installed · " + Detail
        : (Version.Length > 0 ? Version + " · " : "") + Detail;
    /// <summary>
    /// Only states where a CLI is present and signed in or previously checked can be re-verified.
    /// </summary>
    public bool CanVerify => Agent != Agent.Freebuff && State is ConnectionState.SignedIn or ConnectionState.Verified or ConnectionState.Unverified or ConnectionState.Error;
}

/// <summary>One agent turn's worth of parameters from the editor.</summary>
public sealed record AgentRequest(
    string Method,
    JsonElement Parameters,
    Guid? ConversationId = null,
    string Project = "",
    Guid? ProfileId = null);

/// <summary>One model an agent offers; Efforts null when the CLI names no reasoning levels.</summary>
public sealed record AgentModel(string Id, string Label, string[]? Efforts = null, bool IsDefault = false, string Description = "");

/// <summary>One agent's model list plus a note for the user.</summary>
public sealed record AgentModels(AgentModel[] Models, string Detail);
