namespace Pelnotro.Native;

/// <summary>A user-presentable progress signal parsed from one agent's native stream.</summary>
/// <param name="Kind">Small machine kind consumed by the workflow UI.</param>
/// <param name="Message">Short, sanitized text explaining what the agent is doing.</param>
public sealed record AgentActivity(string Kind, string Message);
