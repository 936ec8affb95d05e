/*
 * Exercises RunStore on disk in a temporary root. Sessions, runs, stage logs and profiles saved by
 * one store are read back by a second store opened on the same folder. Corrupt files become
 * warnings while intact records still load. RecoverInterrupted must turn a Running run into
 * Interrupted and leave a Failed one alone.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

public sealed class RunStoreTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("pelnotro-store-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Makes a run on /project with the default stages and an outcome whose first list holds
    /// "tests"; the reopen test reads that list back as Remaining.
    /// </summary>
    static WorkflowRun Run(DateTimeOffset created, Guid? session = null, RunStatus status = RunStatus.Pending, int stage = 0)
        => new(Guid.NewGuid(), created, "/project", "Add a login page", WorkflowSettings.Default.Stages)
        { SessionId = session, Status = status, StageIndex = stage, Outcome = new(["tests"], [], []) };

    [Fact]
    public async Task SessionsRunsProfilesAndLogsSurviveReopening()
    {
        var store = new RunStore(root);
        var session = store.CreateSession(WorkflowSettings.Default with { Project = "/project" });
        var older = Run(DateTimeOffset.Now.AddHours(-1), session.Id);
        var newer = Run(DateTimeOffset.Now, session.Id);
        store.Save(older);
        store.Save(newer);
        // Only stage 1 gets a log, so reading stage 0 below returns an empty string rather than
        // failing.
        store.AppendStageLog(newer, 1, "npm test\n");
        // The name is passed with surrounding spaces and comes back trimmed as Work.
        var profile = store.AddProfile(Agent.Claude, " Work ");
        var home = store.EnsureProfileDirectory(profile);

        using var reopened = new RunStore(root);
        var saved = Assert.Single(reopened.ReadSessions());
        Assert.Equal((session.Id, "New chat", "/project"), (saved.Id, saved.Title, saved.Settings.Project));
        Assert.Equal(WorkflowSettings.Default.Stages, saved.Settings.Stages);
        // Runs are listed newest first: newer was saved second but is read first.
        Assert.Equal([newer.Id, older.Id], reopened.ReadRuns().Select(run => run.Id));
        Assert.Equal(["tests"], reopened.ReadRuns()[0].Outcome!.Remaining);
        Assert.Equal("npm test\n", await reopened.ReadStageLogAsync(newer, 1, default));
        Assert.Equal("", await reopened.ReadStageLogAsync(newer, 0, default));
        Assert.Equal(new AccountProfile(profile.Id, Agent.Claude, "Work"), Assert.Single(reopened.ReadProfiles()));

        // Deleting the profile removes its home directory. Deleting the session also leaves no
        // runs, although the runs were never deleted directly.
        reopened.DeleteProfile(profile.Id);
        reopened.DeleteSession(session.Id);
        Assert.False(Directory.Exists(home));
        Assert.Empty(reopened.ReadProfiles());
        Assert.Empty(reopened.ReadSessions());
        Assert.Empty(reopened.ReadRuns());
        Assert.Empty(reopened.Warnings);
    }

    [Fact]
    public void CorruptFileBecomesWarningAndOtherRecordsStillLoad()
    {
        var store = new RunStore(root);
        var good = Run(DateTimeOffset.Now);
        store.Save(good);
        // A run folder holding cut-off JSON and a sessions file that is not JSON each add one
        // warning, giving two in total.
        Directory.CreateDirectory(Path.Combine(root, "runs", "broken"));
        File.WriteAllText(Path.Combine(root, "runs", "broken", "run.json"), "{\"id\": ");
        File.WriteAllText(Path.Combine(root, "sessions.json"), "not json");

        Assert.Equal(good.Id, Assert.Single(store.ReadRuns()).Id);
        Assert.Empty(store.ReadSessions());
        Assert.Equal(2, store.Warnings.Count);
        // Saving replaces the corrupt file with a readable one.
        store.CreateSession(WorkflowSettings.Default);
        Assert.Single(store.ReadSessions());
    }

    [Fact]
    public void RecoverInterruptedSettlesOnlyRunningRuns()
    {
        var store = new RunStore(root);
        var running = Run(DateTimeOffset.Now, status: RunStatus.Running, stage: 1);
        var failed = Run(DateTimeOffset.Now.AddMinutes(-1), status: RunStatus.Failed);
        store.Save(running);
        store.Save(failed);

        // The running run is newest, so it is listed first. Recovery makes it Interrupted,
        // retryable from its stage 1, and the final ReadRuns shows the change was saved.
        var recovered = store.ReadRuns().Select(store.RecoverInterrupted).ToArray();

        Assert.Equal((RunStatus.Interrupted, true, 1), (recovered[0].Status, recovered[0].CanRetry, recovered[0].RetryStageIndex));
        Assert.Equal((RunStatus.Failed, Recovery.None), (recovered[1].Status, recovered[1].Recovery));
        Assert.Equal(RunStatus.Interrupted, store.ReadRuns()[0].Status);
    }
}
