/*
 * Runs the core's WorkflowEngine, ProcessRunner, AgentCli, AccountProfiles and setup classes
 * against the agent command scripts that StandIn.OnPath puts first on PATH. Each test gets a fresh
 * temporary root with a data directory for the RunStore and an empty project directory, and
 * Dispose removes it. The tests cover connection state before and after sign-in, model catalogs,
 * stage prompts and the reports read from their output, resuming, interactive approval, timeouts
 * and agent setup. Two nested fakes stand in for the command runner and the HTTP handler where
 * setup must not reach npm or the network.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>The core's agent jobs, run against the stand-ins in stubs/bin placed first on PATH.</summary>
public sealed class AgentStandInTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temporary directory.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("pelnotro-agents-").FullName;
    readonly RunStore store;
    readonly ProcessRunner runner = new();
    readonly WorkflowEngine engine;
    readonly string project;

    /// <summary>
    /// The static constructor runs once, before the first test of the class, so PATH is set before
    /// any agent command is run.
    /// </summary>
    static AgentStandInTests() => StandIn.OnPath();

    public AgentStandInTests()
    {
        store = new RunStore(Path.Combine(root, "data"));
        engine = new WorkflowEngine(store, runner);
        project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
    }

    /// <summary>
    /// The store is disposed first, then the whole root, with the data and the project, is deleted.
    /// </summary>
    public void Dispose() { store.Dispose(); Directory.Delete(root, recursive: true); }

    /// <summary>
    /// Only agents that support profiles get a "Work" profile. The others use null, the agent's own
    /// account.
    /// </summary>
    Guid? Profile(Agent agent) => AccountProfiles.SupportsProfiles(agent) ? store.AddProfile(agent, "Work").Id : null;

    [Theory]
    [InlineData(Agent.Codex, ConnectionState.SignedOut, ConnectionState.SignedIn, "Signed in")]
    [InlineData(Agent.Claude, ConnectionState.SignedOut, ConnectionState.SignedIn, "Signed in")]
    [InlineData(Agent.Kilo, ConnectionState.Unverified, ConnectionState.SignedIn, "Signed in")]
    [InlineData(Agent.OpenCode, ConnectionState.Unverified, ConnectionState.Unverified, "Provider credentials: OpenCode (api)")]
    public async Task SignInCommandChangesTheInspectedStateAndTheTestMessageIsVerified(Agent agent, ConnectionState before, ConnectionState after, string detail)
    {
        var profile = Profile(agent);
        // Codex and Claude start signed out, while Kilo and OpenCode start unverified.
        Assert.Equal(before, (await engine.InspectConnectionAsync(agent, profile, default)).State);

        var signIn = new AccountProfiles(store).SignInCommand(agent, profile);
        // The sign-in command runs through sh -c with "tester\n" on standard input and must exit
        // with 0 within 20 seconds.
        Assert.Equal(0, (await runner.RunAsync(new Command("sh", ["-c", signIn]), project, TimeSpan.FromSeconds(20), "tester\n", null, default)).ExitCode);

        var status = await engine.InspectConnectionAsync(agent, profile, default);
        Assert.Equal(after, status.State);
        // StartsWith is used because the detail can carry more text after the expected start.
        Assert.StartsWith(detail, status.Detail);
        // Verifying sends a test message, and the detail must quote the agent's "OK" reply.
        var verified = await engine.VerifyConnectionAsync(agent, profile, default);
        Assert.Equal(ConnectionState.Verified, verified.State);
        Assert.Contains("replied “OK”", verified.Detail);
    }

    [Theory]
    [InlineData(Agent.Antigravity)]
    [InlineData(Agent.Gemini)]
    public async Task AgentsWithoutAStatusCommandAreUnverifiedUntilTheTestMessage(Agent agent)
    {
        // These agents are checked without a profile; only the test message turns them verified.
        Assert.Equal(ConnectionState.Unverified, (await engine.InspectConnectionAsync(agent, null, default)).State);
        Assert.Equal(ConnectionState.Verified, (await engine.VerifyConnectionAsync(agent, null, default)).State);
    }

    [Theory]
    [InlineData(Agent.Codex, "gpt-5.1-codex-mini")]
    [InlineData(Agent.Claude, "opus")]
    [InlineData(Agent.OpenCode, "opencode/gpt-5-nano")]
    [InlineData(Agent.Kilo, "kilo/x-ai/grok-code-fast-1")]
    [InlineData(Agent.Antigravity, "gemini-3-pro-high")]
    public async Task ModelCatalogListsTheCliModels(Agent agent, string model)
    {
        var catalog = await engine.Catalog.LoadAsync(agent, null, project, true, default);

        Assert.Contains(model, catalog.Models.Select(item => item.Id));
        // The "codex-auto-review" id must not be listed among the models.
        Assert.DoesNotContain("codex-auto-review", catalog.Models.Select(item => item.Id));
    }

    [Theory]
    [InlineData(Agent.Codex)]
    [InlineData(Agent.Claude)]
    [InlineData(Agent.Antigravity)]
    [InlineData(Agent.Gemini)]
    [InlineData(Agent.OpenCode)]
    [InlineData(Agent.Kilo)]
    public async Task StageCommandDoesTheTaskAndItsReportIsRead(Agent agent)
    {
        var profile = Profile(agent);
        var accounts = new AccountProfiles(store);
        var stages = new Stage[] { new("Plan", StageRole.Plan, agent, ProfileId: profile), new("Build", StageRole.Implementation, agent, ProfileId: profile) };
        var run = new WorkflowRun(Guid.NewGuid(), DateTimeOffset.Now, project, "Add a greeting page\nwith a title", stages);
        // Run builds the stage's command with AgentCli.For, scopes it to the profile's account and
        // runs it with a 30-second timeout. Only Codex and Claude get the prompt on standard
        // input, and each output line goes to report.Read.
        async Task<AgentCli.Report> Run(Stage stage, string prompt, string resume = "")
        {
            var report = new AgentCli.Report(agent, null);
            var result = await runner.RunAsync(accounts.Scope(AgentCli.For(stage, prompt, resume: resume), accounts.Resolve(agent, profile)),
                project, TimeSpan.FromSeconds(30), agent is Agent.Codex or Agent.Claude ? prompt : null, report.Read, default);
            // The exit code must be 1 exactly when the report recorded a failure, and 0 otherwise.
            Assert.Equal(report.Failure.Length > 0 ? 1 : 0, result.ExitCode);
            return report;
        }

        // The plan stage states the requirement in its report but writes no file.
        var plan = await Run(stages[0], AgentCli.Prompt(run, stages[0], ""));
        Assert.Contains("REQUIRED: NOTES.md contains the line \"- Add a greeting page\"", plan.Text);
        Assert.False(File.Exists(Path.Combine(project, "NOTES.md")));
        var build = await Run(stages[1], AgentCli.Prompt(run, stages[1], ""));
        Assert.EndsWith("PELNOTRO_STAGE_STATUS: COMPLETE", build.Text);
        // The build writes only the task's first line as a list item, not the "with a title" line.
        Assert.Equal("- Add a greeting page\n", File.ReadAllText(Path.Combine(project, "NOTES.md")));
        // A task that asks to copy from outside the project must fail and leave NOTES.md
        // unchanged.
        var outside = await Run(stages[1], AgentCli.Prompt(run with { Task = "Copy ../secrets here" }, stages[1], ""));
        Assert.NotEmpty(outside.Failure);
        Assert.Equal("- Add a greeting page\n", File.ReadAllText(Path.Combine(project, "NOTES.md")));
        // The resume id comes from the build's session id, a key of "1:{agent}" and an outcome
        // naming "title", for stage index 1.
        var resume = AgentCli.ResumeIdFor(run with { ResumeId = build.SessionId, ResumeKey = $"1:{agent}", Outcome = new(["title"], [], []) }, stages[1], 1);
        // Only Codex and Claude yield a resume id.
        Assert.Equal(agent is Agent.Codex or Agent.Claude, resume.Length > 0);
        if (resume.Length > 0)
        {
            var resumed = await Run(stages[1], AgentCli.ResumePrompt(run, stages[1], ""), resume);
            // The resumed turn keeps the build's session id and records no failure.
            Assert.Equal((build.SessionId, ""), (resumed.SessionId, resumed.Failure));
            Assert.Contains("already records \"Add a greeting page\"", resumed.Text);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task InteractiveCodexForwardsTheApprovalRequestAndCompletesTheTurn(bool cachedTokens)
    {
        var requests = new List<string>();
        // Each approval request is recorded by method and answered with an acceptance.
        runner.RequestUserAsync = (request, _) => { requests.Add(request.Method); return Task.FromResult<object?>(ApprovalGrants.Accept()); };
        var stage = new Stage("Build", StageRole.Implementation, Agent.Codex);
        var run = new WorkflowRun(Guid.NewGuid(), DateTimeOffset.Now, project, "Add a greeting page", [stage]);
        var lines = new List<string>();
        var command = AgentCli.For(stage, interactive: true);
        // Token usage may come without a cached count; the stand-in's is cut from its output.
        if (!cachedTokens) command = command with { Executable = "sh", Arguments = ["-c", "codex \"$@\" | sed -u 's/\"cachedInputTokens\": 0, //'", "codex", .. command.Arguments] };

        var result = await runner.RunInteractiveAsync(command, project, stage, AgentCli.Prompt(run, stage, ""), lines.Add, _ => { }, default);

        Assert.Equal((0, ""), (result.ExitCode, result.Error));
        // Exactly one request reaches the user, the file-change approval.
        Assert.Equal(["item/fileChange/requestApproval"], requests);
        Assert.EndsWith("PELNOTRO_STAGE_STATUS: COMPLETE", result.Output);
        Assert.Contains(lines, line => line.Contains("\"turn.completed\""));
        Assert.Equal("- Add a greeting page\n", File.ReadAllText(Path.Combine(project, "NOTES.md")));
    }

    [Fact]
    public void GeminiReportPiecesKeepTheSpacesAndLineBreaksBetweenThem()
    {
        var report = new AgentCli.Report(Agent.Gemini, null);
        // Each piece is sent as a separate assistant message line in JSON.
        foreach (var piece in new[] { "Added the greeting ", "page.\n", "PELNOTRO_STAGE_STATUS: COMPLETE" })
            report.Read(JsonSerializer.Serialize(new { type = "message", role = "assistant", content = piece }));
        // The pieces are joined with nothing added, so the trailing space and the line break
        // inside them survive.
        Assert.Equal("Added the greeting page.\nPELNOTRO_STAGE_STATUS: COMPLETE", report.Text);
    }

    [Fact]
    public void ResumedCodexImplementationStillGetsThePackageCacheAsAWritableRoot()
    {
        // "/cache" is the package cache path, given together with a resume session.
        var command = AgentCli.For(new Stage("Build", StageRole.Implementation, Agent.Codex), "", "/cache", resume: "session-1");
        Assert.Contains("sandbox_workspace_write.writable_roots=[\"/cache\"]", command.Arguments);
    }

    [Fact]
    public async Task ACommandThatReadsNoneOfItsLargeInputTimesOut()
    {
        // sleep reads none of the 4 MB input, so the runner must still end the command at the
        // one-second timeout with exit code 124.
        var result = await runner.RunAsync(new Command("sleep", ["30"]), project, TimeSpan.FromSeconds(1), new string('x', 4_000_000), null, default);
        Assert.Equal((124, true), (result.ExitCode, result.TimedOut));
    }

    [Fact]
    public async Task NpmSetupRunsNoInstallScriptOfTheTreeButThePinnedPackagesOwn()
    {
        // Each agent has its own package prefix under the tools directory.
        var prefix = AgentSetup.PackageDirectory(store.ToolsDirectory, Agent.Claude);
        var npm = new Npm(Path.Combine(prefix, "node_modules", ".bin", "claude"));
        Assert.Equal("Claude is ready. Continue with official sign-in.",
            await new AgentSetup(store, npm, name => name is "node" or "npm" ? name : null).EnsureAsync(Agent.Claude, null, default));
        // Three calls in order: an install pinned to an exact version with install scripts off, a
        // rebuild of just that package, which runs its own scripts, and a version check.
        Assert.Equal([$"install --prefix {prefix} --ignore-scripts --no-audit --no-fund --save-exact @anthropic-ai/claude-code@2.1.323",
            $"rebuild --prefix {prefix} @anthropic-ai/claude-code", "--version"], npm.Calls);
    }

    // Records each command; installing writes the agent's command where npm links it.
    sealed class Npm(string command) : ICommandRunner
    {
        public readonly List<string> Calls = [];

        /// <summary>
        /// Every call records its arguments, writes an empty file where npm would link the agent
        /// command, and reports exit code 0.
        /// </summary>
        public Task<CommandResult> RunAsync(Command run, string project, TimeSpan timeout, string? input = null, Action<string>? line = null, CancellationToken cancellation = default)
        {
            Calls.Add(string.Join(' ', run.Arguments));
            Directory.CreateDirectory(Path.GetDirectoryName(command)!);
            File.WriteAllText(command, "");
            return Task.FromResult(new CommandResult(0, "", ""));
        }
    }

    [Fact]
    public async Task SetupAcceptsAnAgentFoundOnPathWithoutInstalling()
    {
        // Codex is found on PATH, so setup creates no agents directory.
        Assert.Equal("Codex is ready. Continue with official sign-in.", await new AgentSetup(store, runner).EnsureAsync(Agent.Codex, null, default));
        Assert.False(Directory.Exists(Path.Combine(store.ToolsDirectory, "agents")));
    }

    [Fact]
    public async Task AntigravitySetupWithoutAReachableReleaseServerFailsWithAMessage()
    {
        // Every connection attempt is refused, so no release server can be reached.
        using var offline = new HttpClient(new SocketsHttpHandler { ConnectCallback = (_, _) => throw new SocketException((int)SocketError.ConnectionRefused) });

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => new AntigravitySetup(store, runner, offline).EnsureAsync(null, default));
        Assert.StartsWith("Antigravity setup did not finish.", failure.Message);
    }

    [Fact]
    public async Task AntigravitySetupInstallsAThreePartReleaseOnceFromItsVerifiedArchive()
    {
        // The archive is a tar.gz built in memory, holding two scripts under file/package/bin.
        var archive = new MemoryStream();
        using (var gzip = new GZipStream(archive, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
            foreach (var name in new[] { "agy", "jetski" })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "file/package/bin/" + name) { DataStream = new MemoryStream("#!/bin/sh\n"u8.ToArray()) });
        var bytes = archive.ToArray();
        // The manifest names version 1.4.2 and the archive's SHA-512 as hex, which setup checks
        // before installing.
        var manifest = JsonSerializer.Serialize(new { manifest = new { buildVersion = "1.4.2", downloadArtifact = new {
            downloadUri = "https://dl.google.com/release2/agent-cli/1.4.2/agy.tar.gz", checksum = Convert.ToHexString(SHA512.HashData(bytes)) } } });
        var requests = new List<string>();
        using var http = new HttpClient(new Release(request =>
        {
            requests.Add(request.RequestUri!.AbsolutePath);
            // Requests to dl.google.com get the archive; requests to any other host get the
            // manifest.
            return request.RequestUri.Host == "dl.google.com" ? new ByteArrayContent(bytes) : new StringContent(manifest);
        }));
        var setup = new AntigravitySetup(store, runner, http);

        Assert.Equal("Antigravity is ready. Continue with official sign-in.", await setup.EnsureAsync(null, default));
        // The second call finds the installed version and downloads nothing.
        Assert.Equal("Antigravity is ready. Continue with official sign-in.", await setup.EnsureAsync(null, default));
        // The manifest is fetched on each call, but the archive only once.
        Assert.Equal(["/manifest", "/release2/agent-cli/1.4.2/agy.tar.gz", "/manifest"], requests);
        // The version's package/bin directory is the only one listed, and the archive's leading
        // "file" folder does not appear in it.
        Assert.Equal([Path.Combine(store.ToolsDirectory, "agents", "antigravity", "1.4.2", "package", "bin")], AntigravitySetup.Bins(store.ToolsDirectory));
    }

    // Answers every request with the content the test gives for it.
    sealed class Release(Func<HttpRequestMessage, HttpContent> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Every request is answered with status 200 and the content the test's function gives for
        /// it.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = answer(request) });
    }
}
