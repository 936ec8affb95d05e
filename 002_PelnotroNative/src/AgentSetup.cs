using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace Pelnotro.Native;

/// <summary>A distinct provider package for reproducible local setup. Available agents use their own npm scope or one reviewed per-user archive.</summary>
public sealed record AgentPackage(string Package, string Version);

/// <summary>Installs supported agents locally without administrator access, global package changes, or PATH changes.</summary>
public sealed class AgentSetup
{
    private static readonly ConcurrentDictionary<Agent, SemaphoreSlim> Gates = new();
    private RunStore store;
    private ICommandRunner commands;
    private readonly Func<string, string?> find;

    /// <summary>The exact speakable npm packages used when a user activates setup.</summary>
    public static IReadOnlyDictionary<Agent, AgentPackage> Packages { get; } = new Dictionary<Agent, AgentPackage>
    {
        [Agent.Codex] = new("@openai/codex", "0.169.0"),
        [Agent.Claude] = new("@anthropic-ai/claude-code", "2.1.323"),
        [Agent.OpenCode] = new("opencode-ai", "1.19.5"),
        [Agent.Kilo] = new("@kilocode/cli", "7.8.27"),
        [Agent.Gemini] = new("@google/gemini-cli", "0.68.0"),
        [Agent.Freebuff] = new("freebuff", "0.2.36"),
    };

    /// <summary>Creates setup logic behind a seam so package and command-resolution behavior can be tested deterministically.</summary>
    public AgentSetup(RunStore store, ICommandRunner commands, Func<string, string?>? resolve = null)
    {
        (this.store, this.commands) = (store, commands);
        find = resolve ?? (name => ProcessRunner.Find(name));
    }

    /// <summary>True only for agents PELNOTRO can install without executing arbitrary downloaded code.</summary>
    public static bool Supports(Agent agent) => Packages.ContainsKey(agent) || agent == Agent.Antigravity;

    /// <summary>The Node.js runtime shipped with the application, or null when it is missing.</summary>
    public static string? BundledNodeDirectory
    {
        get
        {
            // On Windows node.exe sits directly in runtime/node; elsewhere it sits in
            // runtime/node/bin.
            var directory = Path.Combine(AppContext.BaseDirectory, "runtime", "node", OperatingSystem.IsWindows() ? "" : "bin");
            return File.Exists(Path.Combine(directory, OperatingSystem.IsWindows() ? "node.exe" : "node"))
                ? directory : null;
        }
    }

    /// <summary>All user-owned files managed by setup. Nothing here modifies a system tool or its PATH.</summary>
    public static string DataDirectory
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("PELNOTRO_NATIVE_DATA_DIR");
            // A relative override is ignored and the default directory is used, so the data
            // location never depends on the current working directory.
            return path is not null && Path.IsPathFullyQualified(path) ? path : RunStore.DefaultDirectory;
        }
    }

    /// <summary>The private installation directory for npm-backed agents. Antigravity intentionally uses its official release tree instead.</summary>
    public static string PackageDirectory(string tools, Agent agent)
        => Path.Combine(tools, "agents", agent.ToString().ToLowerInvariant(), Packages[agent].Version);

    /// <summary>Private CLI directories whose commands must take precedence over older global installs.</summary>
    public static IEnumerable<string> ManagedBins
        => Packages.Keys.Select(agent => Path.Combine(PackageDirectory(Path.Combine(DataDirectory, "tools"), agent), "node_modules", ".bin"))
            .Concat(AntigravitySetup.Bins(Path.Combine(DataDirectory, "tools")));

    /// <summary>Checks the effective command PELNOTRO will launch rather than the embedded runtime alone.</summary>
    public static bool Available(Agent agent) => ProcessRunner.Find(AgentCli.Executable(agent)) is not null;

    /// <summary>
    /// Installs exactly one exact, reviewed npm package per agent. No hook, arbitrary shell, or global npm prefix is used. A per-agent gate prevents concurrent native npm installs; the first command call wins.
    /// </summary>
    /// <param name="agent">A supported CLI provider package.</param>
    /// <param name="log">Safe user-facing setup progress.</param>
    public async Task<string> EnsureAsync(Agent agent, Action<string>? log, CancellationToken token)
    {
        if (!Supports(agent)) throw new InvalidOperationException(
            $"{agent} uses its official application/installer. Open its download page from Connections; PELNOTRO does not install an unverified package for this provider.");
        // One semaphore per agent is created lazily and kept for the process lifetime, so every
        // AgentSetup instance shares it and installs of the same agent run one at a time.
        var gate = Gates.GetOrAdd(agent, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token);
        try
        {
            var executable = AgentCli.Executable(agent);
            var existing = find(executable);
            // An already working command is accepted only if "--version" exits with 0 within 20
            // seconds; a found but broken command falls through to a fresh private install.
            if (existing is not null && (await commands.RunAsync(new(existing, ["--version"]), Path.GetTempPath(), TimeSpan.FromSeconds(20), cancellation: token)).ExitCode == 0)
                return $"{agent} is ready. Continue with official sign-in.";
            // Antigravity has no npm package, so it takes this branch before the node and npm
            // checks and never needs the bundled runtime.
            if (agent == Agent.Antigravity) return await new AntigravitySetup(store, commands).EnsureAsync(log, token);
            if (find("node") is null || find("npm") is null)
                throw new InvalidOperationException("The included setup runtime could not be found. Reinstall PELNOTRO using the complete installer; no separate Node.js installation is required.");
            var package = Packages[agent];
            // The prefix includes the pinned version, so raising a version in Packages installs
            // into a new directory instead of overwriting the old one.
            var prefix = PackageDirectory(store.ToolsDirectory, agent);
            Directory.CreateDirectory(prefix);
            // npm's own cache is the trust boundary: a match reuses already-verified content, a miss downloads and verifies
            // it before extraction. No PELNOTRO script ever executes, and no install script of the downloaded tree runs
            // except the pinned package's own, which npm rebuild runs afterwards because its command needs it.
            var environment = ProjectDependencies.CacheEnvironment(store.CacheDirectory);
            log?.Invoke($"Downloading {agent} tools. No terminal command or administrator access is needed for this step.");
            var result = await commands.RunAsync(new(
                    "npm",
                    ["install", "--prefix", prefix, "--ignore-scripts", "--no-audit", "--no-fund", "--save-exact", package.Package + "@" + package.Version],
                    environment),
                prefix,
                TimeSpan.FromMinutes(8),
                line: line => log?.Invoke(AgentActivityParser.Safe(line)),
                cancellation: token);
            if (result.ExitCode == 0)
                result = await commands.RunAsync(new("npm", ["rebuild", "--prefix", prefix, package.Package], environment), prefix,
                    TimeSpan.FromMinutes(8), line: line => log?.Invoke(AgentActivityParser.Safe(line)), cancellation: token);
            if (result.ExitCode != 0) throw new InvalidOperationException($"{agent} setup did not finish. Check internet access and free disk space, then try again. {AgentCli.Excerpt(AgentActivityParser.Safe(result.Error), 1400)}");
            var bins = Path.Combine(prefix, "node_modules", ".bin");
            // On Windows the .exe shim is preferred over the .cmd shim; the first file that exists
            // is used.
            var command = (OperatingSystem.IsWindows() ? new[] { executable + ".exe", executable + ".cmd" } : new[] { executable })
                .Select(name => Path.Combine(bins, name)).FirstOrDefault(File.Exists);
            if (command is null) throw new InvalidOperationException($"{agent}'s installer did not provide its command. Retry setup or use the provider's official installer.");
            // The new command is run once with "--version" so that a package which downloaded but
            // cannot start is reported here and not at first use.
            var verify = await commands.RunAsync(new(command, ["--version"]), prefix, TimeSpan.FromSeconds(30), cancellation: token);
            if (verify.ExitCode != 0) throw new InvalidOperationException($"{agent} was downloaded but could not start. {AgentCli.Excerpt(AgentActivityParser.Safe(verify.Error), 1200)}");
            log?.Invoke($"{agent} setup finished. Opening official sign-in.");
            return $"{agent} is ready. Continue with official sign-in.";
        }
        finally { gate.Release(); }
    }
}
