/*
 * Sets up workflow runs, checks agent command-line tools, and builds the file lists and line diffs
 * shown for review, all on top of one run store and one command runner. Create checks access,
 * settings, account profiles and tracker connections before it saves a new run. The connection
 * checks run each tool with an eight-second probe and read its version and sign-in output with
 * terminal escape codes removed. A project key, normalised by ProjectKey and held in
 * activeProjects, stops dependency preparation and notes while that project is busy. The cloud,
 * tracker and bridge services are built in a chain the first time one is needed.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

/// <summary>Runs automatic stages and manual handoffs in a selected project.</summary>
public sealed partial class WorkflowEngine
{
    RunStore store;
    ICommandRunner commands;
    readonly Workspace workspace;
    readonly TextBaselines baselines;
    readonly AccountProfiles accounts;
    readonly TestDatabases databases;
    /// <summary>
    /// Time limit for every version and sign-in probe sent through ProbeAsync. The test message in
    /// VerifyConnectionAsync uses its own 90-second limit instead.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);
    // Long-lived and shared: an HttpClient is not something to create per call.
    static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Backing fields for the lazy Cloud, Trackers and Bridge properties. They stay null until the
    /// first read.
    /// </summary>
    PelnotroCloud cloud;
    TrackerService trackers;
    TrackerBridge bridge;
    /// <summary>
    /// Holds the ProjectKey of each project with work in progress. Only the keys are used and the
    /// byte values are ignored. TryAdd fails when a key is already present, so the dictionary works
    /// as a per-project lock.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> activeProjects;

    public WorkflowEngine(RunStore store, ICommandRunner commands)
    {
        this.store = store;
        this.commands = commands;
        workspace = new Workspace(commands);
        baselines = new TextBaselines(store.BaselineDirectory);
        accounts = new AccountProfiles(store);
        Catalog = new ModelCatalog(store, commands);
        Setup = new AgentSetup(store, commands);
        Browsers = new BrowserTools(store, commands);
        Dependencies = new ProjectDependencies(store, commands);
        Worktrees = new Worktrees(store, commands);
        databases = new TestDatabases(commands);
        // Http and Secrets get their defaults here. Because both are init properties, an object
        // initializer can replace them after the constructor has run, and the lazy services below
        // read them only on first use, so they pick up any replacement.
        Http = SharedHttp;
        Secrets = new SecretStore(store.DataDirectory);
        // The comparer follows the platform, so on Windows "C:\Proj" and "c:\proj" count as one
        // busy project.
        activeProjects = new ConcurrentDictionary<string, byte>(
            OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public ModelCatalog Catalog { get; }
    public AgentSetup Setup { get; }
    public BrowserTools Browsers { get; }
    public ProjectDependencies Dependencies { get; }
    public Worktrees Worktrees { get; }
    public HttpClient Http { get; init; }
    public SecretStore Secrets { get; init; }
    /// <summary>
    /// Each lazy property builds its object on first read. Reading Bridge creates Trackers, and
    /// reading Trackers creates Cloud, so the whole chain shares the same store, Secrets and Http.
    /// </summary>
    public PelnotroCloud Cloud => cloud ??= new PelnotroCloud(store, Secrets, Http);
    public TrackerService Trackers => trackers ??= new TrackerService(store, Secrets, Cloud, Http);
    public TrackerBridge Bridge => bridge ??= new TrackerBridge(Trackers);

    /// <summary>Consulted before automatic continuation and when a run is created.</summary>
    public Func<AppAccess> AccessGate { get; init; }

    /// <summary>
    /// Returns null when no AccessGate is set, which lets callers treat a missing gate as full
    /// access. When the gate denies access it throws with the gate's own message, so nothing after
    /// the call runs.
    /// </summary>
    AppAccess RequireAccess()
    {
        if (AccessGate == null) return null;
        var access = AccessGate();
        if (!access.Allowed) throw new InvalidOperationException(access.Message);
        return access;
    }

    /// <summary>
    /// Real identity of a project path — symlinks and the macOS /tmp → /private/tmp
    /// and /var → /private/var aliases resolved — so one directory is never two projects.
    /// </summary>
    public static string ProjectKey(string project)
    {
        // Whitespace is trimmed before the path is made absolute, so " /work/app " and "/work/app"
        // produce the same key.
        var full = Path.GetFullPath(project.Trim());
        var root = Path.GetPathRoot(full);
        var current = root;
        // The path is rebuilt one segment at a time from the root. Each segment that is a link is
        // replaced by its final target before the next segment is added. A segment that does not
        // exist has no LinkTarget and is kept as written.
        foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            var info = new DirectoryInfo(current);
            if (info.LinkTarget is not null)
                current = info.ResolveLinkTarget(true)?.FullName
                    ?? throw new IOException("Could not resolve the project directory.");
        }
        // A trailing separator is removed so that "/work/app/" and "/work/app" match as dictionary
        // keys and in run comparisons.
        return Path.TrimEndingDirectorySeparator(current);
    }

    public WorkflowRun Create(WorkflowSettings settings, string task, Guid? sessionId = null)
    {
        // When a gate exists and its entitlements forbid automatic loops, every stage's
        // AutoContinue and FixLoops are set to zero before validation. Stages are not rejected.
        // With no gate, access is null, the pattern does not match, and the settings are used
        // unchanged.
        if (RequireAccess() is { Entitlements.AutomaticLoops: false } access)
            settings = settings with { Stages = settings.Stages.Select(stage => stage with
            { AutoContinue = 0, FixLoops = 0 }).ToArray() };
        ValidateSettings(settings);
        foreach (var stage in settings.Stages) accounts.Resolve(stage.Agent, stage.ProfileId);
        // This check runs on the untrimmed task, but the run stores task.Trim(). Text that is only
        // whitespace fails here through IsNullOrWhiteSpace.
        if (string.IsNullOrWhiteSpace(task) || task.Length > 32000)
            throw new ArgumentException("Enter a task between 1 and 32,000 characters.");
        var project = ProjectKey(settings.Project);
        // A session id that is not in the store is rejected, so the context query below never runs
        // against a deleted chat.
        if (sessionId is not null && !store.ReadSessions().Any(value => value.Id == sessionId))
            throw new ArgumentException("The selected chat no longer exists.");
        // Context comes from this conversation only. Loading every project's recent results
        // here would send another project's code to an agent the chat never chose.
        var context = sessionId is null ? "" : string.Join(
            "\n\n",
            store.ReadRuns().Where(value => value.SessionId == sessionId && ProjectKey(value.Project) == project)
                .Take(3).Reverse().Select(previous => $"User: {AgentCli.Excerpt(previous.Task, 500)}\n" +
                    $"Status: {previous.Status}\n" + (previous.Log.Length > 0
                    ? WorkflowLog.Compose(previous.Log, 1200)
                    : string.Join("\n", previous.Completed.Append(previous.Current).OfType<StageResult>()
                        .Select(result => result.Name + ": " + AgentCli.Excerpt(result.Report, 500))))));
        // Tracker connections are only loaded when some stage uses an agent that can work with
        // them (Codex, Claude, OpenCode, Kilo or Antigravity). For any other agent the list stays
        // empty, so a stage that names a connection then fails the check below.
        var trackers = settings.Stages.Any(stage => stage.Agent is Agent.Codex or Agent.Claude or Agent.OpenCode or Agent.Kilo or Agent.Antigravity)
            ? store.ReadTrackers() : Array.Empty<TrackerConnection>();
        // Each stage that names a connection must find it in the loaded list. Because of the
        // filter above, a connection named on a stage whose agents are all outside that group
        // always fails here.
        foreach (var stage in settings.Stages.Where(stage => stage.TrackerConnection is not null))
        {
            if (!trackers.Any(item => item.Id == stage.TrackerConnection))
                throw new ArgumentException("The tracker connection for " + stage.Name + " was removed. Choose another one in the stage settings.");
        }
        // The run inherits the chat's tracker link, if any, so OpenTracker can later compare the
        // ticket's connection with the stage's own connection.
        var sessionTracker = sessionId is null
            ? null : store.ReadSessions().FirstOrDefault(session => session.Id == sessionId)?.Tracker;
        var run = new WorkflowRun(Guid.NewGuid(), DateTimeOffset.Now, project, task.Trim(),
            settings.Stages.ToArray())
            { SessionId = sessionId, Tracker = sessionTracker, SourceProject = settings.SourceProject, WorktreeBranch = settings.WorktreeBranch,
            TokenBudget = settings.TokenBudget,
            ConversationContext = AgentCli.Excerpt(context, 6000) };
        // The run is saved before it is returned, so callers receive a record that already exists
        // in the store.
        store.Save(run);
        return run;
    }

    /// <summary>
    /// The tracker connection a stage is steered to. Its key goes along only when the
    /// stage may write and the run's ticket belongs to that same connection.
    /// </summary>
    TrackerGrant OpenTracker(WorkflowRun run, Stage stage, Action<string> log)
    {
        // Only Codex, Claude and Antigravity stages get a tracker grant. Every other agent, or a
        // stage with no connection, gets null.
        if (stage.TrackerConnection is not { } id
            || stage.Agent is not (Agent.Codex or Agent.Claude or Agent.Antigravity)) return null;
        var connection = Trackers.Find(id);
        // The ticket key is passed only when three things hold: the stage allows writes, the run
        // has a tracker link, and the link's connection equals this stage's connection. For
        // example, a writing stage on connection A with a ticket linked through connection B gets
        // "" and so opens A without the key.
        var key = stage.TrackerWrites && run.Tracker is { Connection: { } bound } link && bound == id
            ? link.Key : "";
        return Bridge.Open(connection, key, log);
    }

    /// <summary>Strips terminal colour down to headless text.</summary>
    static string StripAnsi(string text) => Regex.Replace(
        text, @"\x1B\[[0-9;?]*[ -/]*[@-~]", "");

    /// <summary>Local installation/authentication facts.</summary>
    public async Task<ConnectionStatus> InspectConnectionAsync(
        Agent agent, Guid? profileId, CancellationToken token)
    {
        // The profile is resolved first, so a profile that cannot be resolved fails before any
        // process starts.
        var profile = accounts.Resolve(agent, profileId);
        var executable = AgentCli.Executable(agent);
        var last = store.ReadConnectionCheck(agent, profileId);
        var version = await ProbeAsync(new Command(executable, ["--version"]), Path.GetTempPath(), token);
        // An exit code of 127 is taken to mean the executable is missing. Any other non-zero code
        // is reported as a failure that includes the command's own output.
        if (version.ExitCode == 127)
            return new ConnectionStatus(agent, ConnectionState.NotInstalled, "",
                AgentSetup.Supports(agent)
                    ? "Use Set up & sign in and PELNOTRO downloads it for you."
                    : "Install it, then use Recheck.", last);
        if (version.ExitCode != 0)
            return new ConnectionStatus(agent, ConnectionState.Failed, "", Failure(executable, version), last);
        // Only the first line of the version output is kept, with escape codes removed and cut to
        // 80 characters. The local result function fills in the agent, this version text and the
        // last saved check, so every branch below only chooses a state and a detail.
        var number = AgentCli.Excerpt(StripAnsi(version.Output).Trim()
            .Split('\n')[0], 80);
        ConnectionStatus result(ConnectionState state, string detail)
            => new(agent, state, number, detail, last);
        switch (agent)
        {
            case Agent.Antigravity:
                // The CLI keeps its sign-in in the operating system's keychain and offers no
                // status command, so we cannot read it.
                return result(ConnectionState.Unverified,
                    "Installed. Antigravity keeps its sign-in in the operating system's keychain, which PELNOTRO cannot read, so use “Verify with a test message” to confirm it answers.");
            case Agent.Gemini:
                return result(ConnectionState.Unverified, "Installed. Gemini CLI has no sign-in status command, so use “Verify with a test message” to confirm it answers.");
            case Agent.Freebuff:
                return result(ConnectionState.Unverified, "Installed. Freebuff runs in an interactive terminal: sign in and pick its model there. PELNOTRO cannot check it headlessly.");
            case Agent.OpenCode:
                var list = await ProbeAsync(accounts.Scope(new Command(
                    executable, ["auth", "list"]), profile), Path.GetTempPath(), token);
                // Each matching line is a bullet '●', a provider name and an auth type, and
                // becomes text such as "Anthropic (oauth)". The names are collected before the
                // exit code is checked, but they are used only when the list command succeeded.
                var names = Regex.Matches(StripAnsi(list.Output), @"(?m)^\s*●\s+(.+?)\s+(oauth|api|key|token|wellknown)\s*$", RegexOptions.IgnoreCase)
                    .Select(match => match.Groups[1].Value.Trim() + " (" +
                        match.Groups[2].Value.ToLowerInvariant() + ")").ToArray();
                if (list.ExitCode != 0)
                    return result(ConnectionState.Unverified, "Installed, but its provider list could not be read. Use “Verify with a test message” to confirm it answers.");
                // OpenCode is always reported as Unverified here, even when providers are listed,
                // because a listed credential does not prove that a request goes through.
                return result(ConnectionState.Unverified, names.Length > 0
                    ? "Provider credentials: " + string.Join(", ", names) +
                      ". Built-in free models also work without sign-in. " +
                      "Use “Verify with a test message” to confirm a request goes through."
                    : "No provider credentials yet. OpenCode's built-in free models work without sign-in; add a provider with Set up & sign in for more models.");
            default:
                // In this branch, a detail that starts with "Signed in" (which includes Kilo's
                // "Signed in · …") becomes SignedIn. Exactly "Signed out" becomes SignedOut.
                // Anything else becomes Unverified. When the detail starts with "Sign-in status
                // unavailable", it is replaced with a generic message that points to the test
                // message.
                var detail = await AuthStatusAsync(agent, profile, token);
                var state = detail.StartsWith("Signed in", StringComparison.Ordinal)
                    ? ConnectionState.SignedIn
                    : detail == "Signed out" ? ConnectionState.SignedOut : ConnectionState.Unverified;
                return result(state, state == ConnectionState.Unverified
                    && detail.StartsWith("Sign-in status unavailable", StringComparison.Ordinal)
                    ? "Installed, but its sign-in status could not be read. Use “Verify with a test message” to confirm it answers."
                    : detail);
        }
    }

    /// <summary>
    /// Sends one tiny message through the actual CLI — the only check that proves a
    /// connection works rather than merely looking configured. A small, stable prompt
    /// checks that a request goes through the way a stage's does.
    /// </summary>
    public async Task<ConnectionStatus> VerifyConnectionAsync(
        Agent agent, Guid? profileId, CancellationToken token)
    {
        var status = await InspectConnectionAsync(agent, profileId, token);
        // No message is sent when the tool is missing, signed out, or is Agent.Freebuff, and the
        // inspection result is returned unchanged. A Failed or Unverified inspection still goes on
        // to the real test.
        if (agent == Agent.Freebuff || status.State is ConnectionState.NotInstalled or ConnectionState.SignedOut)
            return status;
        var profile = accounts.Resolve(agent, profileId);
        var prompt = "Reply with the single word OK. Do not use any tools, read files or ask questions.";
        // Read the answer the same way a stage would.
        var report = new AgentCli.Report(agent, null);
        var started = DateTimeOffset.UtcNow;
        // The prompt is built into the stage command and is also written to standard input for
        // Agent.Claude and Agent.Codex. Output is streamed into report.Read so that report.Text
        // and report.Failure are parsed the way a stage's output would be.
        var result = await commands.RunAsync(accounts.Scope(AgentCli.For(
            new Stage("Connection test", StageRole.Plan, agent, "", "", false, false, "", null, false, "", true, false, "", false),
            prompt, null), profile),
            Path.GetTempPath(), TimeSpan.FromSeconds(90), agent is Agent.Claude or Agent.Codex ? prompt : null,
            report.Read, token);
        // Verification needs all three: exit code zero, no parsed failure, and some answer text.
        // Exit code zero with an empty reply therefore counts as a failure.
        var verified = result.ExitCode == 0 && report.Failure.Length == 0 && report.Text.Length > 0;
        var elapsed = DateTimeOffset.UtcNow - started;
        // The failure text is chosen in this order: the parsed failure, then a timeout, then
        // standard error, then a fixed "no answer" message.
        var failure = report.Failure.Length > 0 ? report.Failure
            : result.TimedOut ? "It did not answer within 90 seconds."
            : string.IsNullOrWhiteSpace(result.Error) ? "It returned no answer." : result.Error;
        var detail = verified
            ? $"Verified: replied “{AgentCli.Excerpt(report.Text.Trim(), 40)}” in {elapsed.TotalSeconds:0.0}s. One short message was sent through this CLI."
            : "The test message failed: " + AgentCli.Excerpt(StripAnsi(failure).Trim(), 220) +
                " Use Set up & sign in to sign in again, then verify.";
        // The outcome is saved per agent and profile, so a later InspectConnectionAsync shows it
        // as the last check.
        var check = new ConnectionCheck(DateTimeOffset.Now, verified, detail);
        store.SaveConnectionCheck(agent, profileId, check);
        return status with
        {
            State = verified ? ConnectionState.Verified : ConnectionState.Failed,
            Detail = detail,
            LastCheck = check
        };
    }

    /// <summary>
    /// Gives a one-line summary instead of a status record: the version output cut to 300
    /// characters, then " · " and the sign-in text. Any non-zero version exit, including 127,
    /// returns the Failure text.
    /// </summary>
    public async Task<string> CheckConnectionAsync(Agent agent, Guid? profileId, CancellationToken token)
    {
        var profile = accounts.Resolve(agent, profileId);
        var executable = AgentCli.Executable(agent);
        var version = await ProbeAsync(
            new Command(executable, ["--version"]), Path.GetTempPath(), token);
        if (version.ExitCode != 0) return Failure(executable, version);
        var status = await AuthStatusAsync(agent, profile, token);
        return AgentCli.Excerpt(version.Output.Trim(), 300) + " · " + status;
    }

    public async Task<string> PrepareProjectAsync(string project, Action<string> log, CancellationToken token)
    {
        var key = ProjectKey(project);
        // Refuses to start while the same project key is already held, whether by another
        // preparation or by a workflow that uses activeProjects.
        if (!activeProjects.TryAdd(key, 0))
            throw new InvalidOperationException("Stop the running workflow in this project before preparing dependencies.");
        try
        {
            return await Dependencies.PrepareAsync(key, log, token);
        }
        finally
        {
            // Releasing the key in finally frees the project even when preparation throws or is
            // cancelled.
            activeProjects.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Returns null when the stage's model and effort fit the catalog. Otherwise it returns a
    /// message naming the first problem. The model is checked before the effort. An empty model
    /// means the command-line tool's default, so only its effort is checked, against
    /// EffortSelection.For with that empty model.
    /// </summary>
    static string Mismatch(AgentModels catalog, Stage selected)
    {
        if (selected.Model.Length > 0 && !catalog.Models.Any(model => model.Id == selected.Model))
            return selected.Name + ": " + selected.Model +
                " is not in this account's coding model catalog. Choose a listed model or CLI default in stage settings, then retry.";
        if (selected.Effort.Length > 0 && !EffortSelection.For(catalog, selected.Model).Contains(selected.Effort))
            return selected.Name + ": " + selected.Effort + " effort is not supported by the " +
                (selected.Model.Length == 0 ? "CLI default model" : "selected model") +
                ". Choose its advertised effort or CLI default when retrying.";
        return null;
    }

    /// <summary>
    /// Sign-in state from each CLI's own status command. Antigravity, Freebuff and Gemini
    /// have none, so they are reported as unverified without running anything.
    /// </summary>
    async Task<string> AuthStatusAsync(Agent agent, AccountProfile profile, CancellationToken token)
    {
        if (agent is Agent.Antigravity or Agent.Freebuff or Agent.Gemini)
            return "Sign-in unverified · " + AccountProfiles.ProfileNote(agent);
        // Only Agent.Codex, Agent.Claude, Agent.OpenCode and Agent.Kilo reach this switch. Any
        // other agent throws ArgumentOutOfRangeException.
        var args = agent switch
        {
            Agent.Codex => new[] { "login", "status" },
            Agent.Claude => new[] { "auth", "status", "--json" },
            Agent.OpenCode => new[] { "auth", "list" },
            Agent.Kilo => new[] { "profile", "--json" },
            _ => throw new ArgumentOutOfRangeException(nameof(agent))
        };
        var status = accounts.Scope(new Command(
            AgentCli.Executable(agent), args), profile);
        var result = await ProbeAsync(status, Path.GetTempPath(), token);
        if (agent == Agent.OpenCode)
        {
            // Counts the provider bullet lines. The result is "connected" only when the list
            // command exited with zero and at least one line matched.
            var credentials = Regex.Matches(
                StripAnsi(result.Output), @"(?m)^.*●\s+.+\s+(oauth|api|key|token|wellknown)\s*$", RegexOptions.IgnoreCase).Count;
            return result.ExitCode == 0 && credentials > 0
                ? $"Connected providers: {credentials} · model access and quota unverified"
                : "Sign-in status unavailable · Manage providers in OpenCode";
        }
        if (agent == Agent.Kilo)
        {
            try
            {
                // Output that is not JSON throws a JsonException, which is caught and reported as
                // unavailable. Success needs exit code zero and a non-empty email or username.
                using var document = JsonDocument.Parse(result.Output);
                if (result.ExitCode == 0 && (AgentCli.ReadString(document.RootElement, "email").Length > 0 ||
                    AgentCli.ReadString(document.RootElement, "username").Length > 0))
                    return "Signed in · model access and quota unverified";
            }
            catch (JsonException) { }
            return "Sign-in status unavailable · Open Kilo to connect";
        }
        if (agent == Agent.Claude)
        {
            try
            {
                using var document = JsonDocument.Parse(result.Output);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("loggedIn", out var loggedIn))
                {
                    // An explicit loggedIn of false means signed out whatever the exit code. True
                    // counts as signed in only with exit code zero. A missing or non-boolean value
                    // falls through to unavailable.
                    if (loggedIn.ValueKind == JsonValueKind.False) return "Signed out";
                    if (loggedIn.ValueKind == JsonValueKind.True && result.ExitCode == 0) return "Signed in";
                }
            }
            catch (JsonException) { }
            return "Sign-in status unavailable";
        }
        // Only Agent.Codex reaches this point. The "not logged in" text is checked before the exit
        // code, so a zero exit that prints that phrase still reads as signed out.
        var text = result.Output + "\n" + result.Error;
        if (text.Contains("not logged in", StringComparison.OrdinalIgnoreCase)) return "Signed out";
        if (result.ExitCode == 0) return "Signed in";
        return "Sign-in status unavailable";
    }

    /// <summary>
    /// Builds a transcript of one command: the command line, its exit code, then standard output
    /// and standard error combined and cut to 10,000 characters.
    /// </summary>
    static string CheckLog(string command, CommandResult result)
        => $"$ {command}\nExit code: {result.ExitCode}\n" +
           AgentCli.Excerpt((result.Output + "\n" + result.Error).Trim(), 10000);

    /// <summary>
    /// Does a case-insensitive substring match against a fixed list of quota and rate-limit
    /// phrases, so for example "HTTP 429 Too Many Requests" counts as an account limit.
    /// </summary>
    static bool IsAccountLimit(string detail)
        => new[] { "usage limit", "rate limit", "too many requests", "quota exceeded",
            "insufficient_quota", "rate_limit_error" }.Any(phrase => detail.Contains(phrase, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs a short check with the probe timeout, no standard input and no output callback, so only
    /// the final CommandResult is read.
    /// </summary>
    Task<CommandResult> ProbeAsync(Command command, string cwd, CancellationToken token)
        => commands.RunAsync(command, cwd, ProbeTimeout, null, null, token);

    static string Failure(string command, CommandResult result)
    {
        // Standard error is preferred and standard output is used only when standard error is
        // blank. TrimEnd removes the trailing space left after the reason when both are empty.
        var detail = string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim();
        var reason = result.TimedOut ? "timed out" : $"exited with code {result.ExitCode}";
        return $"{command} {reason}. {AgentCli.Excerpt(detail, 1500)}".TrimEnd();
    }

    internal static string StageLabel(Stage item) => $"{item.Name} · {item.Agent}";

    /// <summary>
    /// Goes back so the stage at target runs again. For example, with Completed [A, B, C], Current
    /// D and target 1, the result has StageIndex 1, Completed [A], Current B, and D's result kept
    /// as ReviewFeedback. Target must be a valid index into Completed. All manual review and
    /// approval state is cleared.
    /// </summary>
    internal static WorkflowRun RewindTo(WorkflowRun source, int target) => source with
    {
        StageIndex = target,
        Completed = source.Completed[..target],
        ReviewFeedback = source.Current,
        Current = source.Completed[target],
        ManualReviewChanges = [],
        ManualVerification = "",
        ReviewApproved = false,
        Baseline = null,
        ApprovedSnapshot = null,
        Recovery = Recovery.RunStage
    };

    public async Task<FileChange[]> ReviewFilesAsync(WorkflowRun run, CancellationToken token)
    {
        // Changes are joined in this order: completed stages, then the current stage, then manual
        // review changes. After a failure or a stop that needs attention, the live differences
        // from the saved baseline are added last.
        var changes = run.Completed.SelectMany(stage => stage.Changes)
            .Concat(run.Current?.Changes ?? [])
            .Concat(run.ManualReviewChanges);
        if (run.Status is RunStatus.NeedsAttention or RunStatus.Failed && run.Baseline is { } baseline)
        {
            var current = await workspace.CaptureAsync(run.Project, token);
            changes = changes.Concat(Workspace.Changes(baseline, current));
        }
        // Grouping by path and keeping the last entry lets the latest source win. If a.cs is
        // "added" by stage 1 and later "modified" by a manual change, only the manual entry is
        // kept. The list is then sorted by ordinal path.
        return changes
            .GroupBy(change => change.Path, StringComparer.Ordinal).Select(group => group.Last())
            .OrderBy(change => change.Path, StringComparer.Ordinal).ToArray();
    }

    public WorkflowRun AddNote(WorkflowRun run, string text)
    {
        // A note is refused while the run is marked Running or while its project key is held, so a
        // note cannot be added while a stage is still writing the log.
        if (run.Status == RunStatus.Running || activeProjects.ContainsKey(ProjectKey(run.Project)))
            throw new InvalidOperationException("Add notes between stages. The workflow is running.");
        // The text is trimmed before the length check, so a note of only spaces has length 0 and
        // is rejected.
        text = text.Trim();
        if (text.Length is 0 or > 1000) throw new ArgumentException("Write a note between 1 and 1,000 characters.");
        var next = run with { Log = WorkflowLog.Append(run.Log,
            new LogEntry(DateTimeOffset.Now, "You", "Note", text), 300) };
        store.Save(next);
        return next;
    }

    async Task<FileChange[]> CountedAsync(
        string project, Dictionary<string, string> baseline, FileChange[] changes, CancellationToken token)
    {
        // Each change gets its saved baseline reference as Base when the baseline has its path.
        // Only the first 400 changes also get added and removed line counts. Index 400 and later
        // keep whatever counts they arrived with.
        var complete = new FileChange[changes.Length];
        for (var index = 0; index < changes.Length; index++)
        {
            complete[index] = baseline.TryGetValue(changes[index].Path, out var saved)
                ? changes[index] with { Base = saved }
                : changes[index];
            if (index >= 400) continue;
            var counted = await DiffAsync(project, baseline, complete[index], token);
            if (counted is not null)
                complete[index] = complete[index] with { Added = counted.Added, Removed = counted.Removed };
        }
        return complete;
    }

    async Task<FileDiff> DiffAsync(
        string project, Dictionary<string, string> baseline, FileChange change,
        CancellationToken token)
    {
        // Paths are split on '/'. A path is refused, returning null, when it is rooted, has an
        // empty, "." or ".." segment, or has any segment starting with ".env". This keeps reads
        // inside the project and away from environment files.
        var parts = change.Path.Split('/');
        if (Path.IsPathRooted(change.Path) || parts.Any(part => part is "" or "." or ".." ||
            part.StartsWith(".env", StringComparison.OrdinalIgnoreCase)))
            return null;

        string before = null;
        string after = null;
        // The earlier text comes from the change's own Base, or else from the baseline map. A
        // reference shorter than eight characters, or one that TextBaselines cannot load, gives
        // null instead of a diff.
        if (change.Kind is not "added")
        {
            var saved = change.Base.Length > 0 ? change.Base
                : baseline != null && baseline.TryGetValue(change.Path, out var value) ? value : "";
            if (saved.Length < 8) return null;
            var bytes = baselines.Load(saved);
            if (bytes is null) return null;
            before = bytes;
        }
        // The current text is read only when the file exists, is at most 2,000,000 bytes and looks
        // like text. It is decoded as UTF-8. An added file keeps before as null and a deleted file
        // keeps after as null when passed to LineDiff.Compute.
        if (change.Kind is not "deleted")
        {
            var full = Path.Combine(project, Path.Combine(parts));
            var info = new FileInfo(full);
            if (!info.Exists || info.Length > 2_000_000) return null;
            var bytes = await File.ReadAllBytesAsync(full, token);
            if (!TextBaselines.LooksLikeText(bytes)) return null;
            after = Encoding.UTF8.GetString(bytes);
        }
        return LineDiff.Compute(before, after);
    }

    /// <summary>The change's current text, for reviewing a new file's content.</summary>
    public Task<string> PreviewFileAsync(WorkflowRun run, FileChange file, CancellationToken token)
        => workspace.PreviewAsync(run.Project, file.Path, token);

    /// <summary>
    /// Always returns a FileDiff. When no line diff can be built, it returns empty lines with zero
    /// counts and an explanation that depends on whether the file was deleted.
    /// </summary>
    public async Task<FileDiff> DiffFileAsync(WorkflowRun run, FileChange change, CancellationToken token)
    {
        var diff = await DiffAsync(run.Project, run.Baseline, change, token);
        if (diff is not null) return diff;
        return new FileDiff([], 0, 0, change.Kind is "deleted"
            ? "This file was deleted and no earlier copy was saved."
            : "No earlier copy of this file was saved (binary, over 400 KB, or changed before diffs were kept), so a line diff is unavailable.");
    }
}
