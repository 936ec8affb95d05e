/*
 * Builds a git project with one commit and opens a licensed window on the Chat page over it. It
 * then runs the default three stages, Planning, Implementation and Review, on the agent programs
 * Desktop puts first on PATH. The tests cover a full run with its reports, a note and the changed
 * file, then stopping and continuing a run, then deleting a chat through its menu. ChatOnProject
 * is shared with DesktopProjectTests and is called inside Desktop.Run, because it opens the
 * window.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>Workflow runs from the Chat page on the agent stand-ins, over a temporary git project.</summary>
public class DesktopRunTests
{
    /// <summary>The licensed window on the Chat page, its chat's project a git folder with one commit.</summary>
    internal static (MainWindow Window, Control Chat, string Project) ChatOnProject(Desktop desktop)
    {
        // The project lives in the Desktop's data folder, so disposing the Desktop deletes it.
        var folder = Directory.CreateDirectory(Path.Combine(desktop.Data, "project")).FullName;
        File.WriteAllText(Path.Combine(folder, "README.md"), "Demo\n");
        // Each git command finishes before the next one starts. The commit sets its user name and
        // e-mail on the command line, so it needs no global git identity.
        foreach (var args in new[] { "init -q", "add .", "-c user.name=t -c user.email=t@t commit -qm start" })
            using (var git = Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = folder })!) git.WaitForExit();
        var window = desktop.Open();
        // A licence is required, or the Chat page stays behind the gate.
        desktop.Licensed(window);
        Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Chat");
        ((TextBox)Desktop.Page(window, "project")).Text = folder;
        // The returned Chat control scopes button clicks to the chat page.
        return (window, Desktop.Page(window, "chatContent"), folder);
    }

    [Fact]
    public Task Run_workflow_runs_the_stages_and_shows_their_reports_and_the_changed_file() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var (window, chat, _) = ChatOnProject(desktop);
        // Planning → Implementation (Codex) → Review, which the user gives to Claude without the pause.
        ((ListBox)Desktop.Page(window, "stageList")).SelectedIndex = 2;
        var editor = Desktop.Page(window, "stageEditor");
        // The agent picker is the ComboBox whose current selection is an Agent.
        Desktop.All<ComboBox>(editor).First(box => box.SelectedItem is Agent).SelectedItem = Agent.Claude;
        Desktop.All<CheckBox>(editor).Single(box => box.Content as string == "Pause for me before this review").IsChecked = false;
        ((TextBox)Desktop.Page(window, "task")).Text = "Add a login page\nwith a remember-me box";

        Desktop.Click(chat, "Run workflow ↗");

        await Desktop.WaitFor(Desktop.Page(window, "statusPill"), "Completed");
        // The run view must show exactly six Passed labels, so an extra or a missing one fails the
        // test.
        Assert.Equal(6, Desktop.All<TextBlock>(Desktop.Page(window, "runView")).Count(text => text.Text == "Passed"));
        // The chat title is taken from the first line of the task.
        Assert.Equal("Add a login page", ((TextBox)Desktop.Page(window, "chatTitle")).Text);
        var conversation = Desktop.All<TextBlock>(Desktop.Page(window, "messages")).Select(text => text.Text).OfType<string>().ToArray();
        Assert.Contains("Add a login page\nwith a remember-me box", conversation);
        // Each stage message ends with its account. Cutting at the last " · " leaves agent and
        // stage, and Review shows Claude because of the editor change.
        Assert.Equal(["Codex · Planning", "Codex · Implementation", "Claude · Review"],
            conversation.Where(text => text.EndsWith(" · Default CLI account")).Select(text => text[..text.LastIndexOf(" · ")]));
        Assert.Contains(Desktop.All<TextBlock>(Desktop.Page(window, "logRows")), text => text.Text == "PASS");

        // Between runs the user's note joins the workflow log.
        ((TextBox)Desktop.Page(window, "logNote")).Text = "Keep the old login route";
        // Typing a note enables the Add note button.
        Assert.True(Desktop.Page(window, "addNoteButton").IsEnabled);
        Desktop.Click(chat, "Add note");
        Assert.Contains(Desktop.All<TextBlock>(Desktop.Page(window, "logRows")), text => text.Text == "Keep the old login route");

        Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Code changes");
        var changes = Desktop.Page(window, "pageHost");
        // The Code changes page counts one changed file, the NOTES.md that the implementation
        // stage wrote.
        await Desktop.WaitFor(changes, "1 file(s) changed");
        Assert.Contains(Desktop.All<TextBlock>(changes), text => text.Text == "NOTES.md");
        window.Close();
    });

    [Fact]
    public Task Stop_cancels_the_running_workflow_and_the_retry_continues_it() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var (window, chat, project) = ChatOnProject(desktop);
        ((TextBox)Desktop.Page(window, "task")).Text = "Add a login page";

        Desktop.Click(chat, "Run workflow ↗");
        // Stop is enabled as soon as the run starts.
        Assert.True(Desktop.Page(window, "stopChatButton").IsEnabled);
        Desktop.Click(chat, "Stop");

        await Desktop.WaitFor(Desktop.Page(window, "statusPill"), "Stopped");
        // Exactly one run was stored, and it is marked Cancelled.
        Assert.Equal(RunStatus.Cancelled, Assert.Single(desktop.Store.ReadRuns()).Status);
        // No NOTES.md shows the implementation stage had not written before the stop.
        Assert.False(File.Exists(Path.Combine(project, "NOTES.md")));

        // The run button now continues the pending stage, after the retry dialog.
        Desktop.Click(chat, "Continue pending stage ↗");
        // Continuing asks first, and Retry stage restarts the stage that was stopped.
        Desktop.Click(await Desktop.Dialog(window), "Retry stage");
        // The implementation is done and the run stops, as the default Review asks, for the user's look.
        await Desktop.WaitFor(Desktop.Page(window, "statusPill"), "Needs Attention");
        // The run view says where the run paused.
        await Desktop.WaitFor(Desktop.Page(window, "runView"), "Paused before Review.");
        // NOTES.md holds the task as a single list line.
        Assert.Equal("- Add a login page\n", File.ReadAllText(Path.Combine(project, "NOTES.md")));
        window.Close();
    });

    [Fact]
    public Task The_chat_menu_opens_at_its_button_and_deletes_the_chat_after_asking() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var (window, chat, _) = ChatOnProject(desktop);
        // The chat selected at the start is the one the menu deletes.
        var deleted = desktop.Store.ReadSelectedSession();

        ContextMenu? menu = null;
        // The class handler records whichever ContextMenu opens. Disposing the subscription at the
        // end stops it catching menus opened later.
        using var opened = MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((opening, _) => menu = opening);
        // The page is laid out first, as it is before a user can click.
        Dispatcher.UIThread.RunJobs();
        Desktop.Click(chat, "⋯");
        // A null menu means the button opened no context menu.
        Assert.NotNull(menu);
        // The menu item is clicked by raising its Click event on the captured menu.
        menu!.Items.OfType<MenuItem>().Single(item => item.Header as string == "Delete this chat…").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Desktop.Click(await Desktop.Dialog(window), "Delete chat");

        // Polls the store for up to 5 s (100 tries of 50 ms) until the session is gone.
        for (var tries = 0; tries < 100 && desktop.Store.ReadSessions().Any(session => session.Id == deleted); tries++) await Task.Delay(50);
        Assert.DoesNotContain(desktop.Store.ReadSessions(), session => session.Id == deleted);
        window.Close();
    });
}
