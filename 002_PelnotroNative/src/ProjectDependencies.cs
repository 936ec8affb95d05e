/*
 * Checks and installs the dependencies a project declares in requirements.txt or package.json
 * before implementation stages run, without sending any model request. CheckAsync probes the
 * environment with short-timeout commands and returns an empty string when work may go ahead, or
 * otherwise a user-facing message saying what blocks it. PrepareAsync installs the declared
 * dependencies and stops with an exception at the first command that fails. Every command is built
 * through Scoped, so package-manager caches are redirected under the store's cache directory,
 * which CacheEnvironment also creates on disk.
 */
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// Detects and prepares project-declared dependencies without invoking a model.
/// </summary>
public sealed class ProjectDependencies(RunStore store, ICommandRunner commands)
{
    /// <summary>Keeps package-manager caches inside this application's ignored data folder.</summary>
    public static Dictionary<string, string> CacheEnvironment(string root)
    {
        Dictionary<string, string> values = new()
        {
            ["PIP_CACHE_DIR"] = Path.Combine(root, "pip"), ["UV_CACHE_DIR"] = Path.Combine(root, "uv"), ["npm_config_cache"] = Path.Combine(root, "npm"),
            ["pnpm_config_cache_dir"] = Path.Combine(root, "pnpm-cache"), ["pnpm_config_store_dir"] = Path.Combine(root, "pnpm-store"), ["YARN_CACHE_FOLDER"] = Path.Combine(root, "yarn"),
            ["COREPACK_HOME"] = Path.Combine(root, "corepack"), ["COREPACK_ENABLE_DOWNLOAD_PROMPT"] = "0", ["COMPOSER_CACHE_DIR"] = Path.Combine(root, "composer"),
            ["BUN_INSTALL_CACHE_DIR"] = Path.Combine(root, "bun"), ["XDG_CACHE_HOME"] = Path.Combine(root, "xdg"), ["NUGET_PACKAGES"] = Path.Combine(root, "nuget"), ["PIP_DISABLE_PIP_VERSION_CHECK"] = "1",
        };
        // The two flag entries hold "0" and "1" rather than paths, so they are skipped; every
        // other value is created as a directory.
        foreach (string path in values.Where(item => item.Key is not ("COREPACK_ENABLE_DOWNLOAD_PROMPT" or "PIP_DISABLE_PIP_VERSION_CHECK")).Select(item => item.Value))
            Directory.CreateDirectory(path);
        return values;
    }

    /// <summary>
    /// The environment is rebuilt on each call, so cache folders removed between runs are recreated
    /// before the command starts.
    /// </summary>
    private Command Scoped(string executable, string[] args) => new(executable, args, CacheEnvironment(store.CacheDirectory));

    /// <summary>
    /// Tries "python" first, then "python3", as resolved by ProcessRunner.Find for the project; if
    /// neither is found, the bare name "python3" is passed on for the runner to resolve.
    /// </summary>
    private static string Python(string project) => ProcessRunner.Find("python", project) ?? ProcessRunner.Find("python3", project) ?? "python3";

    public async Task<string> CheckAsync(string project, Stage[] stages, CancellationToken token, Action<string>? log = null)
    {
        // Only implementation stages are considered; with none, nothing is probed and the empty
        // result means nothing blocks.
        Stage[] implementation = stages.Where(stage => stage.Role == StageRole.Implementation).ToArray();
        if (implementation.Length == 0) return "";
        string requirements = Path.Combine(project, "requirements.txt");
        // The conditions short-circuit, so the file is read only if it exists and is under 256,000
        // bytes, and Python is launched only if the text contains "django" in any case. A
        // substring such as "django-rest-framework" also matches. The check fails when "import
        // django" exits nonzero within 12 seconds.
        if (File.Exists(requirements) && new FileInfo(requirements).Length < 256_000 && (await File.ReadAllTextAsync(requirements, token)).Contains("django", StringComparison.OrdinalIgnoreCase) &&
            (await commands.RunAsync(Scoped(Python(project), ["-c", "import django"]), project, TimeSpan.FromSeconds(12), null, null, token)).ExitCode != 0)
        {
            // One implementation stage allowing project setup is enough to go on past a missing
            // package.
            if (!implementation.Any(stage => stage.AllowProjectSetup))
                return "Django is unavailable in this project's Python environment. Enable project dependency setup or use Prepare dependencies, then retry the saved stage.";
            // Running "pip index versions" with no retries and an 8-second timeout serves as a
            // reachability probe for the package index; any nonzero exit is reported as
            // unreachable.
            if ((await commands.RunAsync(Scoped(Python(project), ["-m", "pip", "index", "versions", "django", "--retries", "0", "--timeout", "8"]), project, TimeSpan.FromSeconds(15), null, null, token)).ExitCode != 0)
                return "Python dependencies are missing and the package index cannot be reached. Fix the network/proxy, then Prepare dependencies and retry implementation. Completed planning is kept; no model request was sent.";
            log?.Invoke("Python package index is reachable. Project-local dependency setup is enabled for implementation.");
        }
        // Node dependencies count as missing only when node_modules is absent; an existing but
        // incomplete folder passes.
        if (File.Exists(Path.Combine(project, "package.json")) && !Directory.Exists(Path.Combine(project, "node_modules")))
        {
            if (!implementation.Any(stage => stage.AllowProjectSetup))
                return "Node dependencies are missing. Enable project dependency setup or use Prepare dependencies, then retry the saved stage.";
            if ((await commands.RunAsync(Scoped("npm", ["ping", "--json"]), project, TimeSpan.FromSeconds(15), null, null, token)).ExitCode != 0)
                return "The npm registry is unavailable. Check Node/npm installation, network or proxy settings, then prepare dependencies before retrying. No model request was sent.";
            log?.Invoke("npm registry is reachable. Local project dependency setup is enabled.");
        }
        return "";
    }

    /// <summary>Installs only declared project dependencies in repository-local folders.</summary>
    public async Task<string> PrepareAsync(string project, Action<string> log, CancellationToken token)
    {
        // Each step is logged and given up to 8 minutes, and its output is passed through
        // AgentActivityParser.Safe. A nonzero exit throws with the error text, or with the output
        // when the error text is empty, so later steps never run.
        async Task run(Command command)
        {
            log?.Invoke("Running " + Path.GetFileName(command.Executable) + " " + string.Join(' ', command.Arguments));
            CommandResult result = await commands.RunAsync(command, project, TimeSpan.FromMinutes(8), null, text => log?.Invoke(AgentActivityParser.Safe(text)), token);
            if (result.ExitCode != 0) throw new InvalidOperationException("Project dependency setup failed. " + AgentActivityParser.Safe(result.Error.Length > 0 ? result.Error : result.Output));
            log?.Invoke("Finished with exit code 0.");
        }

        bool prepared = false;
        if (File.Exists(Path.Combine(project, "requirements.txt")))
        {
            // A venv is created only when none is found, then looked up again, and the method
            // throws if it is still missing.
            if (ProcessRunner.VirtualEnvironment(project) == null) await run(Scoped(Python(project), ["-m", "venv", ".venv"]));
            string environment = ProcessRunner.VirtualEnvironment(project) ?? throw new InvalidOperationException("Could not create .venv. Install Python's venv support and retry.");
            // The interpreter's location inside the venv depends on the platform.
            string localPython = Path.Combine(environment, OperatingSystem.IsWindows() ? "Scripts/python.exe" : "bin/python");
            await run(Scoped(localPython, ["-m", "pip", "install", "-r", "requirements.txt"]));
            prepared = true;
        }
        if (File.Exists(Path.Combine(project, "package.json")))
        {
            // With a lockfile, "npm ci" installs exactly what is locked; without one, "npm
            // install" resolves the versions.
            await run(Scoped("npm", [File.Exists(Path.Combine(project, "package-lock.json")) ? "ci" : "install"]));
            prepared = true;
        }
        // A project with both manifests gets both installs in one call, Python first.
        return prepared ? "Declared dependencies are installed locally. Retry only the pending stage; task completion and verification are still required." :
            "No requirements.txt or package.json found. Enable project setup so the implementation agent can create and install its declared dependencies.";
    }
}
