/*
 * Tests WorkflowEngine.Create, which checks the task and settings and saves a Pending run without
 * executing it. Each test gets its own temp root with the store data and an empty project folder.
 * Dispose closes the store before deleting the root. Each refusal test ends by finding no saved
 * runs, so validation must finish before anything is written.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

public sealed class WorkflowCreateTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("pelnotro-create-").FullName;
    readonly RunStore store;
    readonly WorkflowEngine engine;
    readonly WorkflowSettings settings;

    public WorkflowCreateTests()
    {
        store = new RunStore(Path.Combine(root, "data"));
        engine = new WorkflowEngine(store, new ProcessRunner());
        settings = WorkflowSettings.Default with { Project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName };
    }

    public void Dispose() { store.Dispose(); Directory.Delete(root, recursive: true); }

    [Fact]
    public void CreateSavesAPendingRunInTheChat()
    {
        var session = store.CreateSession(settings);

        // The task is trimmed, so "  Add a login page " is saved as "Add a login page", along with
        // the chat's session id.
        var run = engine.Create(settings, "  Add a login page ", session.Id);

        Assert.Equal(("Add a login page", RunStatus.Pending, session.Id), (run.Task, run.Status, run.SessionId));
        Assert.Equal(run.Id, Assert.Single(store.ReadRuns()).Id);
    }

    [Fact]
    public void CreateRefusesAnEmptyTaskAndInvalidSettingsBeforeSaving()
    {
        var implementation = settings.Stages[1];
        Assert.Throws<ArgumentException>(() => engine.Create(settings, "   "));
        Assert.Throws<ArgumentException>(() => engine.Create(settings with { Project = Path.Combine(root, "missing") }, "Task"));
        Assert.Throws<ArgumentException>(() => engine.Create(settings with { Stages = [] }, "Task"));
        // Each bad stage is used alone as the only stage. The cases are a verification command, an
        // effort value and a design URL the engine rejects, plus BrowserTesting on the third
        // default stage.
        foreach (var bad in new[] {
            implementation with { Verification = "rm -rf /" }, implementation with { Effort = "huge" },
            implementation with { FigmaUrl = "https://example.com/design" }, settings.Stages[2] with { BrowserTesting = true } })
            Assert.Throws<ArgumentException>(() => engine.Create(settings with { Stages = [bad] }, "Task"));
        Assert.Empty(store.ReadRuns());
    }

    [Fact]
    public void CreateIsRefusedWhileTheDeviceIsSignedOut()
    {
        WorkflowEngine gated = null!;
        // The lambda captures gated, so it reads gated.Cloud only when Create calls the gate. A
        // fresh engine's Cloud.Access() is expected to deny, so Create throws.
        gated = new WorkflowEngine(store, new ProcessRunner()) { AccessGate = () => gated.Cloud.Access() };

        Assert.Throws<InvalidOperationException>(() => gated.Create(settings, "Task"));
        Assert.Empty(store.ReadRuns());
    }
}
