using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>A bounded command process result.</summary>
public sealed record CommandResult(
    int ExitCode,
    string Output,
    string Error,
    bool TimedOut = false,
    bool OutputTruncated = false);
