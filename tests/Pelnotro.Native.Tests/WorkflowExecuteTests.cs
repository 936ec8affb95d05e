/*
 * Runs WorkflowEngine.ExecuteAsync end to end on a temporary git repository with one committed
 * README. It uses the real ProcessRunner and agent commands that StandIn.OnPath puts first on
 * PATH. The stages are Codex plan, Codex implementation and Claude review, and WithoutPause turns
 * off the review pause. The tests follow a run through completion, agent failure and retry, the
 * pause before review, a review asking for fixes, a blocker and cancellation. Results are checked
 * both on the returned run and in the store.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>WorkflowEngine.Create + ExecuteAsync on a temporary git project, with the agent stand-ins first on PATH.</summary>
public sealed class WorkflowExecuteTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("pelnotro-execute-").FullName;
    readonly RunStore store;
    readonly ProcessRunner runner = new();
    readonly WorkflowEngine engine;
    readonly WorkflowSettings settings;

    /// <summary>
    /// The static constructor runs once, before the first test instance, so PATH is set up a single
    /// time for the class.
    /// </summary>
    static WorkflowExecuteTests() => StandIn.OnPath();

    public WorkflowExecuteTests()
    {
        store = new RunStore(Path.Combine(root, "data"));
        engine = new WorkflowEngine(store, runner);
        var project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        File.WriteAllText(Path.Combine(project, "README.md"), "Demo\n");
        // Constructors can't await, so each git step blocks on .Result and must exit with 0.
        foreach (var args in new[] { new[] { "init", "-q" }, ["add", "."], ["-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "start"] })
            Assert.Equal(0, runner.RunAsync(new Command("git", args), project, TimeSpan.FromSeconds(20), null, null, default).Result.ExitCode);
        // Plan (Codex) → Implementation (Codex) → Review (Claude), the review pausing first.
        var stages = WorkflowSettings.Default.Stages;
        settings = new WorkflowSettings(project, [stages[0], stages[1], stages[2] with { Agent = Agent.Claude }]);
    }

    public void Dispose() { store.Dispose(); Directory.Delete(root, recursive: true); }

    /// <summary>
    /// Passes an empty string and no-op callbacks, so tests only supply the run, the token and
    /// whether to continue into review.
    /// </summary>
    Task<WorkflowRun> Execute(WorkflowRun run, CancellationToken token = default, bool continueToReview = false)
        => engine.ExecuteAsync(run, "", _ => { }, _ => { }, token, continueToReview);

    WorkflowSettings WithoutPause => settings with { Stages = [settings.Stages[0], settings.Stages[1], settings.Stages[2] with { PauseBeforeReview = false }] };

    [Fact]
    public async Task PlanImplementationReviewCompletesWithTheChangeAndTheStageLog()
    {
        var updates = new List<WorkflowRun>();
        // updates receives each run snapshot, which lets the test check that a Running state was
        // reported along the way.
        var run = await engine.ExecuteAsync(engine.Create(WithoutPause, "Add a login page"), "", updates.Add, _ => { }, default);

        Assert.Equal((RunStatus.Completed, 3), (run.Status, run.Completed.Length));
        Assert.Contains(updates, update => update.Status == RunStatus.Running);
        Assert.Equal(RunStatus.Completed, Assert.Single(store.ReadRuns()).Status);
        var change = Assert.Single(await engine.ReviewFilesAsync(run, default));
        // The agent commands add NOTES.md with one line, and its diff contains the task as a
        // bullet.
        Assert.Equal(("NOTES.md", "added", 1), (change.Path, change.Kind, change.Added));
        Assert.Contains("- Add a login page", (await engine.DiffFileAsync(run, change, default)).Lines.Select(line => line.Text));
        // Stage index 1 is implementation; its stage log is expected to hold the agent's
        // "thread.started" event.
        Assert.Contains("thread.started", await store.ReadStageLogAsync(run, 1, default));
        Assert.Contains(run.Log, entry => entry.Kind == "Verdict" && entry.Text == "PASS");
        Assert.True(run.InputTokens > 0);
    }

    [Fact]
    public async Task AFailedAgentStopsRetryablyAndTheRetryResumesAtThatStage()
    {
        var stages = WithoutPause.Stages;
        // WithoutPause builds a new settings value on each read, so editing this stage collection
        // changes nothing shared.
        stages[1] = stages[1] with { Model = "no-such-model" };
        var failed = await Execute(engine.Create(WithoutPause with { Stages = stages }, "Add a login page"));

        // The run fails at stage 1 after the plan finished, and it is marked retryable at that
        // stage.
        Assert.Equal((RunStatus.Failed, Recovery.RunStage, 1, 1, true), (failed.Status, failed.Recovery, failed.StageIndex, failed.Completed.Length, failed.CanRetry));
        Assert.Contains("no-such-model", failed.Detail);

        stages[1] = stages[1] with { Model = "" };
        // The retry clears the model and resumes at stage 1. A single stage-0 activity shows the
        // plan was not rerun.
        var retried = await Execute(failed with { Stages = stages });
        Assert.Equal(RunStatus.Completed, retried.Status);
        Assert.Single(retried.Activities, activity => activity is { StageIndex: 0, Kind: "Stage" });
    }

    [Fact]
    public async Task PauseBeforeReviewStopsAndContinueToReviewRecordsManualChanges()
    {
        var paused = await Execute(engine.Create(settings, "Add a login page"));
        // The pause is reported as Failed with Recovery.ReviewApproved at stage 2, after two
        // completed stages.
        Assert.Equal((RunStatus.Failed, Recovery.ReviewApproved, 2, 2), (paused.Status, paused.Recovery, paused.StageIndex, paused.Completed.Length));

        File.WriteAllText(Path.Combine(settings.Project, "manual.txt"), "edited during the pause\n");
        var reviewed = await Execute(paused, continueToReview: true);
        Assert.Equal((RunStatus.Completed, 3), (reviewed.Status, reviewed.Completed.Length));
        // A file written during the pause is recorded as a manual change when the review goes
        // ahead.
        Assert.Equal("manual.txt", Assert.Single(reviewed.ManualReviewChanges).Path);
    }

    [Fact]
    public async Task AReviewFixWithoutLoopsLeftStopsAndTheRetryRerunsImplementationWithTheFindings()
    {
        var stages = settings.Stages.ToArray();
        // With FixLoops at 0, a FIX verdict cannot loop back to implementation on its own.
        stages[2] = stages[2] with { FixLoops = 0 };
        var paused = await Execute(engine.Create(settings with { Stages = stages }, "Add a login page"));
        // Removing the change the implementation made is expected to make the review ask for a
        // fix.
        File.Delete(Path.Combine(settings.Project, "NOTES.md"));

        var rejected = await Execute(paused, continueToReview: true);
        // RetryStageIndex 1 points the retry at implementation rather than at the review.
        Assert.Equal((RunStatus.Failed, Recovery.ReviewFix, 1), (rejected.Status, rejected.Recovery, rejected.RetryStageIndex));

        // The retry reruns implementation with the review report, recreates NOTES.md and stops
        // again before review at stage 2.
        var fixedRun = await Execute(rejected);
        Assert.Equal((Recovery.ReviewApproved, 2), (fixedRun.Recovery, fixedRun.StageIndex));
        Assert.Contains("PELNOTRO_REVIEW_VERDICT: FIX", fixedRun.ReviewFeedback!.Report);
        Assert.True(File.Exists(Path.Combine(settings.Project, "NOTES.md")));
    }

    [Fact]
    public async Task ABlockerStopsTheStageForTheUser()
    {
        // The stand-in answers a Design stage with a PELNOTRO_BLOCKER line.
        var run = await Execute(engine.Create(settings with { Stages = [new Stage("Design", StageRole.Design, Agent.Claude)] }, "Design a page"));
        Assert.Equal((RunStatus.Failed, Recovery.BlockedUser), (run.Status, run.Recovery));
        Assert.Single(run.Outcome!.Blockers);
        Assert.StartsWith("Blocked:", run.Detail);
    }

    [Fact]
    public async Task CancellingTheTokenLeavesTheRunCancelled()
    {
        using var cancel = new CancellationTokenSource();
        // Cancellation fires on the first update that shows a Stage activity, that is, once the
        // first stage has begun. The run is expected to end Cancelled at stage 0, still retryable,
        // with the store agreeing.
        var run = await engine.ExecuteAsync(engine.Create(settings, "Add a login page"), "",
            update => { if (update.Activities.Any(activity => activity.Kind == "Stage")) cancel.Cancel(); }, _ => { }, cancel.Token);

        Assert.Equal((RunStatus.Cancelled, 0, true), (run.Status, run.StageIndex, run.CanRetry));
        Assert.Equal(RunStatus.Cancelled, Assert.Single(store.ReadRuns()).Status);
    }
}
