using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>A user-selected subscription context for one supported agent.</summary>
/// <param name="Id">Stable profile identity; later versions can map it to its auth home.</param>
/// <param name="Agent">Agent executable that owns the profile.</param>
/// <param name="Name">User-visible label.</param>
public sealed record AccountProfile(Guid Id, Agent Agent, string Name);

/// <summary>Stores opaque account identifiers and launches transitions for official CLIs.</summary>
public sealed class AccountProfiles(RunStore store) {
    public const string DefaultLabel = "Default CLI account";
    const string CodexFileStorage = "cli_auth_credentials_store=file";
    const int TerminalTimeoutMilliseconds = 1_000_000;

    /// <summary>Whether PELNOTRO can isolate and launch this agent under an alternate account home.</summary>
    public static bool SupportsProfiles(Agent agent) => agent is Agent.Codex or Agent.Claude or Agent.OpenCode or Agent.Kilo or Agent.Gemini;

    /// <summary>Explains the account boundary for agents whose official CLI owns one fixed home.</summary>
    public static string ProfileNote(Agent agent) => agent == Agent.Antigravity
        ? "Antigravity uses the official shared OS sign-in. Switch accounts inside Antigravity; separate PELNOTRO profiles are unavailable."
        : agent == Agent.Freebuff
            ? "Freebuff uses an interactive project terminal. Manage its account and model there, then return its final report to PELNOTRO."
            : "Add separate profiles, sign in through the official CLI, and select a profile per stage or retry. Each account keeps its provider allowance.";

    /// <summary>
    /// A null id means the default CLI account, and it is allowed even for agents without profile
    /// support. A non-null id must match both the profile and the agent, otherwise the call throws.
    /// </summary>
    public AccountProfile? Resolve(Agent agent, Guid? id) {
        if (id is not { } selected) return null;
        if (!SupportsProfiles(agent)) throw new InvalidOperationException(ProfileNote(agent));
        return store.ReadProfiles().FirstOrDefault(profile => profile.Id == selected && profile.Agent == agent)
            ?? throw new InvalidOperationException($"The selected {agent} account is unavailable. Choose a saved account for this agent.");
    }

    /// <summary>
    /// A null profile leaves the command unchanged. Otherwise the profile directory is created if
    /// needed, and the agent's home variables are pointed at it.
    /// </summary>
    internal Command Scope(Command command, AccountProfile? profile) {
        if (profile is null) return command;
        var directory = store.EnsureProfileDirectory(profile);
        var values = profile.Agent switch {
            Agent.Codex => new Dictionary<string, string?> {
                ["CODEX_HOME"] = directory, ["CODEX_SQLITE_HOME"] = directory,
                // API credentials would otherwise override a stored subscription.
                ["OPENAI_API_KEY"] = null, ["CODEX_ACCESS_TOKEN"] = null, ["CODEX_API_KEY"] = null,
                ["OPENAI_WORKLOAD_IDENTITY_CONTEXT"] = null
            },
            Agent.Claude => new Dictionary<string, string?> {
                ["CLAUDE_CONFIG_DIR"] = directory, ["ANTHROPIC_API_KEY"] = null,
                ["ANTHROPIC_AUTH_TOKEN"] = null, ["CLAUDE_CODE_OAUTH_TOKEN"] = null,
                ["CLAUDE_CODE_OAUTH_TOKEN_FILE_DESCRIPTOR"] = null, ["CLAUDE_CODE_USE_BEDROCK"] = null,
                ["CLAUDE_CODE_USE_VERTEX"] = null, ["CLAUDE_CODE_USE_FOUNDRY"] = null
            },
            Agent.Gemini => new Dictionary<string, string?> {
                ["GEMINI_CLI_HOME"] = directory, ["GEMINI_API_KEY"] = null, ["GOOGLE_API_KEY"] = null,
                ["GOOGLE_APPLICATION_CREDENTIALS"] = null, ["GOOGLE_GENAI_USE_VERTEXAI"] = null,
                ["GOOGLE_GENAI_USE_GCA"] = null
            },
            Agent.OpenCode or Agent.Kilo => IsolatedXdg(directory),
            _ => throw new InvalidOperationException(ProfileNote(profile.Agent))
        };
        // Keep Codex keychain credentials out of every profile SQLite database.
        // This flag must precede the agent's internal `exec` subcommand.
        var arguments = profile.Agent != Agent.Codex ? command.Arguments : [
            "-c", CodexFileStorage,
            // Some release builds reject Codex's legacy `auto` store value, which can
            // fail a nested login assistant before the official CLI prompts for OAuth.
            "-c", "mcp_oauth_credentials_store=\"file\"",
            .. command.Arguments];
        // Entries from the caller come first and the profile values last, so on a duplicate key
        // the profile value wins. That way a caller-supplied API key is still cleared. Keys
        // compare ordinally, so names that differ only in case are kept as separate variables.
        return command with {
            Arguments = arguments,
            Environment = (command.Environment ?? new Dictionary<string, string?>())
                .Concat(values)
                .GroupBy(item => item.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.Ordinal)
        };
    }

    /// <summary>Command that launches the FigmaTools login helper with Codex's authenticated environment.</summary>
    public string FigmaSignInCommand(Guid? id) => Format(Scope(new Command(
        "codex",
        [.. FigmaTools.Configuration(false), "mcp", "login", "pelnotro_figma"],
        null,
        TerminalTimeoutMilliseconds), Resolve(Agent.Codex, id)));

    /// <summary>Command used inside an isolated project terminal for official subscription sign-in.</summary>
    public string SignInCommand(Agent agent, Guid? id) => Format(Scope(new Command(
        AgentCli.Executable(agent),
        agent switch { Agent.Codex => ["login"], Agent.Claude => ["auth", "login", "--claudeai"],
            Agent.OpenCode or Agent.Kilo => ["auth", "login"], _ => [] },
        null,
        TerminalTimeoutMilliseconds), Resolve(agent, id)));

    /// <summary>Command for a project terminal that launches the agent's native interactive screen.</summary>
    public static string ProjectTerminalCommand(string project) {
        // The project path is quoted for the target shell. Set-Location -LiteralPath and `cd --`
        // keep wildcard characters and leading dashes from being interpreted.
        return OperatingSystem.IsWindows()
            ? $"Set-Location -LiteralPath {PowerShellQuote(project)}; {Format(new Command("freebuff", [], null, TerminalTimeoutMilliseconds))}"
            : $"cd -- {ShellQuote(project)} && {Format(new Command("freebuff", [], null, TerminalTimeoutMilliseconds))}";
    }

    /// <summary>
    /// Points all four XDG roots at subfolders of the profile home, so OpenCode and Kilo keep their
    /// data, config, cache and state separately for each account.
    /// </summary>
    static Dictionary<string, string?> IsolatedXdg(string home) {
        // OpenCode also keeps its current SQLite and large output stores under the platform
        // cache root, while legacy authentication and settings use XDG_DATA_HOME.
        var values = new Dictionary<string, string?> {
            ["XDG_DATA_HOME"] = Path.Combine(home, "data"),
            ["XDG_CONFIG_HOME"] = Path.Combine(home, "config"),
            ["XDG_CACHE_HOME"] = Path.Combine(home, "cache"),
            ["XDG_STATE_HOME"] = Path.Combine(home, "state")
        };
        // These provider keys and config overrides are cleared so that inherited variables cannot
        // bypass the isolated profile.
        var provider = new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN",
            "GEMINI_API_KEY", "GOOGLE_API_KEY", "OPENROUTER_API_KEY", "KILO_API_KEY", "KILO_AUTH_CONTENT",
            "KILO_CONFIG", "KILO_CONFIG_CONTENT", "KILO_DB", "OPENCODE_AUTH_JSON", "OPENCODE_CONFIG",
            "OPENCODE_CONFIG_CONTENT", "OPENCODE_CONFIG_DIR", "OPENCODE_DB", "OPENCODE_SERVER_URL" };
        foreach (var name in provider) values[name] = null;
        return values;
    }
    static string Format(Command command) {
        // Resolves the executable to a full path when it can be found, so the pasted command does
        // not depend on the PATH of the shell it is pasted into. An unresolved name is kept as it
        // is.
        command = command with { Executable = ProcessRunner.Find(command.Executable) ?? command.Executable };
        // When a bundled Node directory exists, PATH is replaced by ProcessRunner.ExecutionPath so
        // the CLI starts with that runtime. This also turns a null environment into a non-null
        // one, which forces the env or powershell form below.
        if (AgentSetup.BundledNodeDirectory is not null)
            command = command with { Environment = (command.Environment ?? new Dictionary<string, string?>())
                .Where(item => item.Key != "PATH").Append(new("PATH", ProcessRunner.ExecutionPath))
                .ToDictionary(item => item.Key, item => item.Value) };
        // With no environment to change, the output is a bare invocation. PowerShell needs the
        // call operator `&` because the first token is quoted.
        if (command.Environment is null) return OperatingSystem.IsWindows()
                ? "& " + string.Join(' ', new[] { command.Executable }.Concat(command.Arguments).Select(PowerShellQuote))
                : string.Join(' ', new[] { command.Executable }.Concat(command.Arguments).Select(ShellQuote));

        if (!OperatingSystem.IsWindows()) {
            // Null values mean "remove". `env -u` drops inherited variables such as API keys
            // before the listed assignments are applied.
            var unset = command.Environment.Where(entry => entry.Value is null).Select(entry => $"-u {entry.Key}");
            // Each NAME=value pair is quoted as a whole so that values containing spaces or quotes
            // stay one argument to env.
            var set = command.Environment.Where(entry => entry.Value is not null).Select(entry => ShellQuote($"{entry.Key}={entry.Value}"));
            return string.Join(' ', new[] { "env" }.Concat(unset).Concat(set)
                .Append(ShellQuote(command.Executable)).Concat(command.Arguments.Select(ShellQuote)));
        }

        // On Windows the changes run inside a child powershell.exe -NoProfile. This way removed or
        // overridden variables do not leak into the user's interactive session. SilentlyContinue
        // tolerates removing a variable that is not set.
        var assignments = command.Environment.Select(entry => entry.Value is null
            ? $"Remove-Item Env:{entry.Key} -ErrorAction SilentlyContinue"
            : $"$env:{entry.Key} = {PowerShellQuote(entry.Value)}");
        var invocation = "& " + string.Join(' ', new[] { command.Executable }.Concat(command.Arguments).Select(PowerShellQuote));
        // The whole script is quoted once more as a single -Command argument. Inner single quotes
        // are doubled again by PowerShellQuote.
        return "powershell.exe -NoProfile -Command " + PowerShellQuote(string.Join("; ", assignments.Append(invocation)));
    }

    /// <summary>
    /// POSIX single quotes cannot be escaped inside the quotes. Each ' closes the quote, adds an
    /// escaped quote, and reopens it. For example, it's becomes 'it'\''s'.
    /// </summary>
    static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";
    /// <summary>
    /// In PowerShell, a single quote inside single quotes is written as two, so it's becomes
    /// 'it''s'.
    /// </summary>
    static string PowerShellQuote(string value) => "'" + value.Replace("'", "''") + "'";
}
