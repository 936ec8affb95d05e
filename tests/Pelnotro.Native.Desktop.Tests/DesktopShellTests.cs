/*
 * Drives MainWindow on the headless Avalonia UI thread over a RunStore seeded with two chats in
 * different projects. Each test body runs through Session.Dispatch and builds the window from the
 * Desktop helper's store. It reaches private controls by field name through Desktop.Field, then
 * sets selections or raises clicks directly. It checks both the controls and what the store reads
 * back afterwards. xUnit makes a new class instance per test, so each test gets its own Desktop,
 * which Dispose releases.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Pelnotro.Native.Desktop;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The window is built as the program builds it, on the headless UI thread.</summary>
public sealed class DesktopShellTests : IDisposable
{
    /// <summary>
    /// GetOrStartForAssembly hands back one session for the whole assembly, so every test here runs
    /// its body on the same headless UI thread.
    /// </summary>
    static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DesktopShellTests).Assembly);
    // Its data directory, with the stand-ins on PATH before the windows run any agent CLI.
    readonly Desktop desktop = new();

    /// <summary>
    /// xUnit calls this after each test, because each test has its own instance and so its own
    /// Desktop.
    /// </summary>
    public void Dispose() => desktop.Dispose();

    /// <summary>
    /// Raising ClickEvent directly runs the button's handler with no pointer input or layout
    /// needed.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    (RunStore Store, ChatSession First, ChatSession Second) TwoChats()
    {
        var store = desktop.Store;
        // The title is set on the copy that `with` returns, so it reaches the store only through
        // the SaveSession calls below.
        var first = store.CreateSession(WorkflowSettings.Default with { Project = "/work/app" }) with { Title = "Login page" };
        var second = store.CreateSession(WorkflowSettings.Default with { Project = "/work/site" }) with { Title = "Landing page" };
        store.SaveSession(first);
        store.SaveSession(second);
        // The first chat is marked selected so the window opens on "Login page", and selecting the
        // second chat in the test is a real change.
        store.SaveSelectedSession(first.Id);
        return (store, first, second);
    }

    [Fact]
    public Task TreeSelectionSwitchesChatsAndPicksTheProjectForNewChats() => Session.Dispatch(() =>
    {
        var (store, first, second) = TwoChats();
        var window = new MainWindow(store);
        var tree = Desktop.Field<TreeView>(window, "sessionTree");
        var projects = tree.ItemsSource!.Cast<TreeViewItem>().ToArray();
        // Top-level rows are projects tagged with their path. Order() makes the check independent
        // of the tree's row order.
        Assert.Equal(["/work/app", "/work/site"], projects.Select(item => item.Tag).Order());
        // Chat rows are children tagged with the session Guid. Single fails if the second chat is
        // missing or listed twice.
        var chat = projects.SelectMany(item => item.ItemsSource!.Cast<TreeViewItem>()).Single(item => item.Tag is Guid id && id == second.Id);

        tree.SelectedItem = chat;
        // Setting SelectedItem alone must save the selection and load that chat's title into the
        // title box.
        Assert.Equal(second.Id, store.ReadSelectedSession());
        Assert.Equal("Landing page", Desktop.Field<TextBox>(window, "chatTitle").Text);

        // A picked project row is where "New chat" puts the next chat.
        tree.SelectedItem = projects.Single(item => (string)item.Tag! == "/work/app");
        Click(Desktop.Field<Control>(window, "sidebarPanel").GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == "+  New chat"));
        // After the click, exactly one session exists besides the two seeded ones.
        var created = store.ReadSessions().Single(session => session.Id != first.Id && session.Id != second.Id);
        // The new chat takes the picked project row's path and becomes the selected chat.
        Assert.Equal(("/work/app", created.Id), (created.Settings.Project, store.ReadSelectedSession()));
    }, CancellationToken.None);

    [Fact]
    public Task SelectingAStageOpensItsEditorWhichWritesTheStageBack() => Session.Dispatch(() =>
    {
        var (store, _, _) = TwoChats();
        var window = new MainWindow(store);
        var list = Desktop.Field<ListBox>(window, "stageList");
        var stages = Desktop.Field<List<Stage>>(window, "stages");
        var editor = Desktop.Field<ContentControl>(window, "stageEditor");

        // Index 2 is the third default stage, which the editor shows under the name "Review".
        list.SelectedIndex = 2;
        var name = editor.GetLogicalDescendants().OfType<TextBox>().First(box => box.Text == "Review");
        name.Text = "Security review";
        // TextBox raises TextChanged through the dispatcher.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Security review", stages[2].Name);
        // Renaming a stage leaves its role as it was.
        Assert.Equal(StageRole.Review, stages[2].Role);

        // The stage tools act on the selected stage, and the editor follows the selection.
        var tools = Desktop.Field<Control>(window, "stageActions").GetLogicalDescendants().OfType<Button>().ToArray();
        // The tool buttons have no text to match, so each one is found by its automation name.
        Click(tools.Single(button => AutomationProperties.GetName(button) == "Move stage up"));
        // Moving up swaps the selected third stage with the second.
        Assert.Equal(["Planning", "Security review", "Implementation"], stages.Select(stage => stage.Name));
        Assert.Contains(editor.GetLogicalDescendants().OfType<TextBox>(), box => box.Text == "Security review");
        Click(tools.Single(button => AutomationProperties.GetName(button) == "Remove stage"));
        Assert.Equal(["Planning", "Implementation"], stages.Select(stage => stage.Name));
        // After the stage at index 1 is removed, the selection stays at index 1, which now holds
        // "Implementation".
        Assert.Equal(1, list.SelectedIndex);
    }, CancellationToken.None);
}
