using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>Runs one command to its end. Exit code 127 means the executable was not found, 124 a timeout.</summary>
public interface ICommandRunner
{
    Task<CommandResult> RunAsync(Command command, string project, TimeSpan timeout, string? input = null,
        Action<string>? line = null, CancellationToken cancellation = default);
}

/// <summary>Reads an agent's model catalog through the CLI's own protocol.</summary>
public interface ICliCatalogReader
{
    Task<JsonElement> ReadCatalogAsync(Command command, Agent agent, string project, CancellationToken token);
}

/// <summary>Runs an agent turn whose permission requests are answered by the user.</summary>
public interface IInteractiveAgentRunner
{
    Func<AgentRequest, CancellationToken, Task<object?>>? RequestUserAsync { get; set; }

    Task<CommandResult> RunInteractiveAsync(Command command, string project, Stage stage, string prompt,
        Action<string> line, Action<string> log, CancellationToken token);
}
