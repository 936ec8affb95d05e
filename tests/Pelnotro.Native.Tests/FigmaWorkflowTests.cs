/*
 * Each test gets a temporary git repository, a RunStore and a Codex profile, and the Figma server
 * script's address is exported in PELNOTRO_FIGMA_MCP_URL. Create builds a run from the
 * uiux-figma-design template. With the profile's sign-ins done, the run pauses before review and
 * then completes with a Figma screenshot and link. Without them, the readiness check stops it at
 * stage 0.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>
/// The "UI/UX: design in Figma" workflow run by WorkflowEngine through the codex stand-in's app-server,
/// whose pelnotro_figma server is the Figma stand-in (stubs/figma-server) that PELNOTRO_FIGMA_MCP_URL points at.
/// </summary>
public sealed class FigmaWorkflowTests : IDisposable
{
    const string Link = "https://www.figma.com/design/StandInCheckout01/Checkout-flow?node-id=0-1";
    readonly StandIn figma = new("figma-server/server.py", "0");
    readonly string root = Directory.CreateTempSubdirectory("pelnotro-figma-").FullName;
    readonly RunStore store;
    /// <summary>
    /// Every user request raised during a run is answered with ApprovalGrants.Accept(), so no
    /// approval prompt holds up the workflow.
    /// </summary>
    readonly ProcessRunner runner = new() { RequestUserAsync = (_, _) => Task.FromResult<object?>(ApprovalGrants.Accept()) };
    readonly WorkflowEngine engine;
    readonly AccountProfile profile;
    readonly string project;

    public FigmaWorkflowTests()
    {
        // This runs before any command, so tools in stubs/bin are found ahead of installed ones.
        StandIn.OnPath();
        Environment.SetEnvironmentVariable("PELNOTRO_FIGMA_MCP_URL", figma.Url + "/mcp");
        store = new RunStore(Path.Combine(root, "data"));
        engine = new WorkflowEngine(store, runner);
        profile = store.AddProfile(Agent.Codex, "Design");
        project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        // Makes the project a git repository with one empty commit. The name and e-mail are passed
        // per command, so no global git identity is needed. Each call must exit 0 within 20
        // seconds.
        foreach (var args in new[] { new[] { "init", "-q" }, ["-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "--allow-empty", "-m", "start"] })
            Assert.Equal(0, runner.RunAsync(new Command("git", args), project, TimeSpan.FromSeconds(20), null, null, default).Result.ExitCode);
    }

    public void Dispose() { store.Dispose(); figma.Dispose(); Directory.Delete(root, recursive: true); }

    async Task<int> SignInAsync(string command, string? input = null)
        => (await runner.RunAsync(new Command("sh", ["-c", command]), project, TimeSpan.FromSeconds(20), input, null, default)).ExitCode;

    WorkflowRun Create()
    {
        // Every stage runs under the test profile, and only the stage whose role is Design may
        // write to Figma.
        var stages = WorkflowTemplates.BuiltIn.Single(template => template.Id == "uiux-figma-design").Apply(Link)
            .Select(stage => stage with { ProfileId = profile.Id, AllowFigmaWrites = stage.Role == StageRole.Design }).ToArray();
        return engine.Create(new WorkflowSettings(project, stages), "Design a sign-in screen");
    }

    [Fact]
    public async Task After_the_figma_sign_in_the_design_workflow_completes_with_the_screenshot_and_the_design_link()
    {
        var accounts = new AccountProfiles(store);
        Assert.Equal(0, await SignInAsync(accounts.SignInCommand(Agent.Codex, profile.Id), "designer\n"));
        Assert.Equal(0, await SignInAsync(accounts.FigmaSignInCommand(profile.Id)));

        // The first pass stops as Failed with recovery ReviewApproved at stage index 2. The second
        // call resumes that same run with continueToReview set.
        var paused = await engine.ExecuteAsync(Create(), "", _ => { }, _ => { }, default);
        Assert.Equal((RunStatus.Failed, Recovery.ReviewApproved, 2), (paused.Status, paused.Recovery, paused.StageIndex));
        var run = await engine.ExecuteAsync(paused, "", _ => { }, _ => { }, default, continueToReview: true);

        Assert.Equal(RunStatus.Completed, run.Status);
        Assert.Contains(PreviewEvidence.Images(store, run), image => Path.GetFileName(image.Path).StartsWith("figma-"));
        Assert.StartsWith("https://www.figma.com/design/StandInCheckout01/", Assert.Single(FigmaTools.Artifacts(run.Completed[1].Report)));
        Assert.Contains("Cart", run.Completed[0].Report);
    }

    [Fact]
    public async Task Without_the_figma_sign_in_the_readiness_check_stops_the_run_before_the_model()
    {
        var run = await engine.ExecuteAsync(Create(), "", _ => { }, _ => { }, default);

        // Failing at stage 0 with recovery RunStage and no preview images shows that the run
        // stopped before any stage produced output.
        Assert.Equal((RunStatus.Failed, Recovery.RunStage, 0), (run.Status, run.Recovery, run.StageIndex));
        Assert.Contains("codex mcp login pelnotro_figma", run.Detail);
        Assert.Empty(PreviewEvidence.Images(store, run));
    }
}
