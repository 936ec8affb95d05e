/*
 * Builds the Connections page of the main window and handles editing of workflow stages and
 * control of runs. For each Agent value it creates one card whose controls, busy flag and Refresh
 * closure are captured as loop locals, and it adds that Refresh to connectionChecks so "Recheck
 * all" can start every card's check. The cards sit in a grid that switches between one and two
 * columns as its width changes. The stage methods edit the shared stages list, set sessionDirty
 * and redraw the list through RefreshStages, which also re-renders the open conversation. The run
 * methods read the selected run, send retries, review continuations and Freebuff handoffs on to
 * ExecuteAsync, and the entry points return early while SessionIsRunning reports true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Pelnotro.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pelnotro.Native.Desktop;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a docked page with the heading on top and four tabs below; the Agents tab holds one
    /// card per provider, and the other tabs come from their own builder methods.
    /// </summary>
    private Control BuildConnections()
    {
        // Horizontal scrolling is disabled, so each tab's content is laid out against the tab's
        // width and only scrolls vertically.
        TabItem Tab(string title, Control content)
        {
            var scroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new Border { Padding = new Thickness(0, 14, 8, 16), Child = content }
            };
            return new TabItem { Header = title, FontSize = 14, Content = scroll };
        }
        var grid = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 14, RowSpacing = 14 };
        // The list is replaced, not appended to, so rebuilding the page drops the Refresh closures
        // of earlier cards.
        connectionChecks = [];
        var cards = new List<Control>();
        foreach (var provider in Enum.GetValues<Agent>())
        {
            // Each loop pass creates fresh controls and a fresh busy flag, and the lambdas below
            // capture these locals, so each card's handlers act only on that card's own controls.
            var profiles = new ComboBox();
            var name = new TextBox { PlaceholderText = "Account name, e.g. Work", MaxLength = 60 };
            var result = Text("Use existing account, or sign in with your browser.", 12, Muted);
            var badge = Text("", 13, null);
            bool busy = false;
            // addAccount and verifyButton are assigned further down; the closures capture the
            // variables themselves, so they see the finished buttons when invoked. addAccount
            // stays null for providers without profile support.
            Button? addAccount = null;
            var command = MultiLine(96, "");
            command.IsReadOnly = true;
            command.IsVisible = false;
            // A null id selects the "Default CLI account" entry.
            SetAccounts(profiles, provider, null);
            Button? verifyButton = null;
            // Changing the selected account reruns this card's check through the same busy-guarded
            // Refresh.
            profiles.SelectionChanged += (_, _) => SelectionTask(Refresh);
            // Stored so that Recheck all can start this card's check along with every other
            // card's.
            connectionChecks.Add(Refresh);
            // Sign-in, the test message and the check are the card methods of MainWindow.15.cs.
            // Sign-in runs one at a time window-wide and ends with its own check.
            Task Sign() => LoginProfileAsync(provider, profiles, name, badge, result, verifyButton, addAccount);
            Task Verify() => VerifySelectedConnectionAsync(provider, profiles, badge, result, verifyButton);
            async Task Refresh()
            {
                // Selection changes, Recheck and Recheck all can fire together; the busy flag
                // drops overlapping refreshes, and it is always cleared so the card can refresh
                // again.
                if (busy) return;
                busy = true;
                try { await InspectConnectionAsync(provider, profiles, badge, result, verifyButton); }
                finally { busy = false; }
            }
            // Three providers get a display name, and any other Agent shows its enum name, so
            // Agent.Codex would read "Codex".
            var installed = provider switch { Agent.Claude => "Claude Code", Agent.Kilo => "Kilo Code", Agent.Gemini => "Gemini CLI", _ => provider.ToString() };
            var title = Text(installed, 21, Accent);
            var badgeFrame = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 3),
                BorderBrush = Brush.Parse("#2A4A3C"),
                BorderThickness = new Thickness(1),
                Background = Brush.Parse("#0F1F1A"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = badge
            };
            // The mark and badge take their natural widths in the Auto columns, and the title
            // fills the space between them.
            var identity = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 12 };
            identity.Children.Add(AgentMark(provider, 46));
            title.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(title, 1);
            identity.Children.Add(title);
            Grid.SetColumn(badgeFrame, 2);
            identity.Children.Add(badgeFrame);
            var content = Stack(10, identity);
            var options = Stack(8, Text(AccountProfiles.ProfileNote(provider), 12, Muted));
            // Only providers with profile support get the account picker and the add row;
            // otherwise the profiles combo is still filled and used for the check, but it is not
            // placed on the card.
            if (AccountProfiles.SupportsProfiles(provider))
            {
                var accountRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
                accountRow.Children.Add(profiles);
                var removeProfile = IconButton("Remove account", "remove", () => RemoveProfileAsync(profiles, provider, result));
                removeProfile.IsEnabled = false;
                ToolTip.SetTip(removeProfile, "Delete this added account profile and its private sign-in folder from PELNOTRO. The default CLI account cannot be removed here.");
                // Only added profiles can be removed; the default entry has a null id.
                profiles.SelectionChanged += (_, _) => UpdateRemoveProfile(removeProfile, profiles);
                Grid.SetColumn(removeProfile, 1);
                accountRow.Children.Add(removeProfile);
                options.Children.Add(accountRow);
                var newRow = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 8 };
                newRow.Children.Add(name);
                addAccount = IconButton("Add & sign in", "plus", () => AddProfileAsync(provider, profiles, name, badge, result, verifyButton, addAccount));
                Grid.SetColumn(addAccount, 1);
                newRow.Children.Add(addAccount);
                options.Children.Add(newRow);
            }
            // Assigned only after the add-account lambda has captured the variable, which works
            // because that lambda reads it when it runs.
            verifyButton = Button("Verify with a test message", Verify);
            verifyButton.IsVisible = false;
            ToolTip.SetTip(verifyButton, "Sends one short read-only message (a few thousand tokens) through this CLI to prove it can answer. Nothing is edited.");
            result.MaxLines = 3;
            result.TextTrimming = TextTrimming.CharacterEllipsis;
            // The full status stays readable in a tooltip; ApplyConnection decides whether Verify
            // is shown.
            result.PropertyChanged += (_, e) => ShowResultTip(result, e);
            content.Children.Add(result);
            // Set up, Recheck and Verify share one row; Verify stays hidden until the connection
            // logic shows it.
            content.Children.Add(Row(IconButton("Set up & sign in", "external", Sign, true), IconButton("Recheck", "refresh", Refresh), verifyButton));
            options.Children.Add(Row(Button("Show sign-in command", () => ShowCommandAsync(provider, profiles, command)), Button("Copy command", () => CopyCommandAsync(provider, profiles))));
            options.Children.Add(command);
            content.Children.Add(new Expander
            {
                Header = Text(AccountProfiles.SupportsProfiles(provider) ? "Accounts and options" : "Options", 13),
                Content = options,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
            var card = Frame(content);
            card.VerticalAlignment = VerticalAlignment.Top;
            cards.Add(card);
        }
        foreach (var card in cards) grid.Children.Add(card);
        // The first layout assumes 1100 px, which gives two columns until the first SizeChanged
        // reports the real width.
        LayoutCards(grid, 1100);
        grid.SizeChanged += (_, e) => LayoutCards(grid, e.NewSize.Width);
        var recheckAll = IconButton("Recheck all", "refresh", () =>
        {
            // Recheck all clears the saved test-message results, so every card starts unverified
            // before the checks run again.
            store.SaveAgentChecks(null);
            // Checks are started on the UI thread, which their cards belong to, without awaiting
            // them, so all providers refresh in parallel and this handler returns at once.
            foreach (var check in connectionChecks) _ = GuardAsync(check);
            return Task.CompletedTask;
        });
        var tabs = new TabControl
        {
            ItemsSource = new[]
            {
                Tab("Agents", Stack(12, Row(Text("Sign-in happens in each provider's official flow. Your credentials stay with the provider.", 12, Muted), recheckAll), grid)),
                Tab("PELNOTRO account", BuildPelnotroAccount()),
                Tab("Figma and permissions", Stack(14, BuildFigmaConnection(), BuildPermissionSettings())),
                Tab("Updates", BuildUpdates())
            }
        };
        var page = new DockPanel { Margin = new Thickness(8, 10, 8, 0) };
        var header = Stack(4, Text("Connections", 20), connectionNotice);
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        page.Children.Add(tabs);
        return page;
    }

    /// <summary>Starts async work from an event handler; its errors reach the notices like a button's.</summary>
    private void SelectionTask(Func<Task> action) => _ = GuardAsync(action);

    /// <summary>Two columns of cards from 860 px wide, one column below that.</summary>
    private static void LayoutCards(Grid grid, double width)
    {
        // With five cards at 900 px wide, columns is 2, rows are added at indexes 0, 2 and 4, and
        // card 3 lands in column 1 of row 1; at 700 px the same cards fill five rows of one
        // column.
        var columns = width >= 860 ? 2 : 1;
        grid.ColumnDefinitions = new ColumnDefinitions(columns == 2 ? "*,*" : "*");
        // The row definitions are rebuilt on every call, so a switch from one to two columns
        // leaves no stale empty rows.
        grid.RowDefinitions = new RowDefinitions();
        for (var index = 0; index < grid.Children.Count; index++)
        {
            if (index % columns == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(grid.Children[index], index % columns);
            Grid.SetRow(grid.Children[index], index / columns);
        }
    }
    private static string Ago(DateTimeOffset when)
    {
        var gap = DateTimeOffset.Now - when;
        // Each unit is truncated to a whole number: 59.9 minutes gives "59 min ago" and 90 minutes
        // gives "1 h ago". A time in the future makes gap negative, so it reads "just now".
        return gap.TotalMinutes < 1 ? "just now" : gap.TotalHours < 1 ? $"{(int)gap.TotalMinutes} min ago" : gap.TotalDays < 1 ? $"{(int)gap.TotalHours} h ago" : $"{(int)gap.TotalDays} d ago";
    }
    private void SetAccounts(ComboBox combo, Agent agent, Guid? id)
    {
        // The default entry always comes first with a null id, followed by this agent's stored
        // profiles in store order.
        var choices = new List<AccountChoice> { new(null, "Default CLI account") };
        choices.AddRange(store.ReadProfiles().Where(profile => profile.Agent == agent).Select(profile => new AccountChoice(profile.Id, profile.Name)));
        var values = choices.ToArray();
        // An id missing from the store gets an "Unavailable account" placeholder, so the selection
        // is not silently moved to another account, and the First call below always finds a match.
        if (id is not null && !values.Any(choice => choice.Id == id)) values = [.. values, new(id, "Unavailable account")];
        combo.ItemsSource = values;
        combo.SelectedItem = values.First(choice => choice.Id == id);
    }

    /// <summary>
    /// Null means either the default account or no selection.
    /// </summary>
    private static Guid? SelectedAccount(ComboBox combo) => (combo.SelectedItem as AccountChoice)?.Id;

    // ------------------------------------------------------ shared controls --

    private async Task BrowseAsync()
    {
        // Only one folder can be chosen; a cancelled picker or a folder without a local path
        // yields null and leaves the project text as it was.
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose a project", AllowMultiple = false })).FirstOrDefault()?.TryGetLocalPath();
        if (folder is not null) project.Text = folder;
    }

    // ------------------------------------------------------------ workflow --

    private void RefreshStages(int selected)
    {
        // The list items are rebuilt on every call; each row receives its index and the stage
        // count.
        stageList.ItemsSource = stages.Select((stage, index) => new ListBoxItem
        {
            Content = StageRow(index, stage, stages.Count),
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(8)
        }).ToArray();
        // An index of -1 clears the selection, which happens when the stages list is empty.
        stageList.SelectedIndex = selected;
        // The conversation is redrawn only when there is both a session and a chat view to draw
        // into.
        if (currentSession is not null && chatContent is not null) RenderConversation();
    }

    /// <summary>
    /// Selects the first stage, or nothing when the list is empty.
    /// </summary>
    private void RefreshStages() => RefreshStages(stages.Count == 0 ? -1 : 0);

    /// <summary>Appends a stage once the user has named it; the new stage is selected.</summary>
    private async Task AddStageAsync()
    {
        var dialog = new Window { Title = "Add stage", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // The suggested name counts on from the current list, so with three stages it proposes
        // "Stage 4".
        var naming = new StageNameDialog { box = new TextBox { Text = $"Stage {stages.Count + 1}", MaxLength = 100 }, error = Text("", 12, Red), dialog = dialog };
        var ok = new Button { Content = "Add stage" };
        ok.Classes.Add("primary");
        ok.Click += naming.OnOkClick;
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += naming.OnCancelClick;
        naming.box.KeyDown += naming.OnKeyDown;
        dialog.Opened += naming.OnOpened;
        var body = Stack(10, Text("Name the new stage", 15, Accent), naming.box, naming.error, Row(ok, cancel));
        body.Margin = new Thickness(18);
        dialog.Content = body;
        var name = await dialog.ShowDialog<string?>(this);
        // A null dialog result leaves the stages unchanged and does not mark the session dirty.
        if (name is null) return;
        // A new stage always starts as an Implementation stage on Codex.
        stages.Add(new Stage(name, StageRole.Implementation, Agent.Codex));
        sessionDirty = true;
        RefreshStages(stages.Count - 1);
    }

    /// <summary>Removes the selected stage; the stage that takes its place, or the new last one, is selected.</summary>
    private Task RemoveAsync()
    {
        var index = stageList.SelectedIndex;
        if (index < 0 || index >= stages.Count) return Task.CompletedTask;
        stages.RemoveAt(index);
        sessionDirty = true;
        // Removing index 2 out of three stages leaves two, and Math.Min(2, 1) selects index 1;
        // removing the only stage selects -1.
        RefreshStages(Math.Min(index, stages.Count - 1));
        return Task.CompletedTask;
    }

    private Task MoveStage(int direction)
    {
        var source = stageList.SelectedIndex;
        var target = source + direction;
        // A move that would leave the list does nothing; moving the first stage up gives a target
        // of -1 and returns at once.
        if (source < 0 || target < 0 || target >= stages.Count) return Task.CompletedTask;
        sessionDirty = true;
        (stages[source], stages[target]) = (stages[target], stages[source]);
        RefreshStages(target);
        return Task.CompletedTask;
    }

    /// <summary>Settings from the workflow controls.</summary>
    private WorkflowSettings Settings()
    {
        var text = (project.Text ?? "").Trim();
        // SourceProject and WorktreeBranch carry over only while the project path still equals the
        // session's saved path; a new path resets both to empty.
        var unchanged = currentSession is not null && text == currentSession.Settings.Project;
        // The budget box counts millions of tokens, so the default of 6 becomes 6,000,000; the
        // cast drops fractions, so 2.5 becomes 2,000,000.
        return new WorkflowSettings(text, stages.ToArray(),
            unchanged ? currentSession!.Settings.SourceProject : "", unchanged ? currentSession!.Settings.WorktreeBranch : "",
            (long)tokenBudgetBox.Value.GetValueOrDefault(6) * 1_000_000L);
    }

    private Task SaveWorkflowAsync()
    {
        var settings = Settings();
        // If validation throws, the flush and the save after it are skipped, and the notice is not
        // updated.
        WorkflowEngine.ValidateSettings(settings);
        FlushSession();
        store.SaveSettings(settings);
        workflowNotice.Text = "Workflow saved for this chat.";
        return Task.CompletedTask;
    }

    private async Task StartRunAsync()
    {
        if (SessionIsRunning()) return;
        var selected = SelectedRun();
        // With a retryable run selected, the send action resumes that run rather than creating a
        // new one, and any typed text becomes its guidance.
        if (selected is not null && selected.CanRetry)
        {
            if (!string.IsNullOrWhiteSpace(task.Text)) guidance.Text = task.Text.Trim();
            if (selected.Recovery == Recovery.ReviewApproved) await ContinueReviewAsync();
            else await RetryAsync();
            return;
        }
        FlushSession();
        var settings = Settings();
        // This step requires an open session; the new run is tied to the session's id.
        var run = engine.Create(settings, task.Text ?? "", currentSession!.Id);
        // Only a chat still titled "New chat" takes its title from the task, and the session is
        // saved with the new update time.
        if (currentSession.Title == "New chat") chatTitle.Text = ShortTask(run.Task);
        SaveCurrentSession(currentSession with { Title = chatTitle.Text.Trim(), Updated = DateTimeOffset.Now });
        // The task box is cleared only after the run has been created and the session saved, then
        // flushed again so the cleared draft is kept.
        task.Text = "";
        FlushSession();
        notice.Text = "";
        await ExecuteAsync(run, "");
    }

    private async Task RetryAsync()
    {
        if (SessionIsRunning()) return;
        var run = SelectedRun();
        // A run that needs a human handoff opens the Freebuff dialog instead of retrying.
        if (run?.Recovery == Recovery.HumanHandoffRequired) { await CompleteHandoffAsync(run); return; }
        // ReviewApproved runs are left to ContinueReviewAsync, which StartRunAsync calls for them.
        if (run is null || !run.CanRetry || run.Recovery == Recovery.ReviewApproved) return;
        if (!string.IsNullOrWhiteSpace(task.Text)) guidance.Text = task.Text.Trim();
        // A Continue recovery resumes with the stage's current account; every other recovery asks
        // first and may rewrite that stage's choices.
        if (run.Recovery != Recovery.Continue)
        {
            var selection = await ConfirmRetryAsync(run.Stages[run.RetryStageIndex], "Retry stage");
            if (selection is null) return;
            run = SelectRetryAccount(run, run.RetryStageIndex, selection);
        }
        // Guidance is read and cleared before the run starts, so it is used once.
        var instructions = guidance.Text?.Trim() ?? "";
        guidance.Text = "";
        await ExecuteAsync(run, instructions);
    }

    private async Task ContinueReviewAsync()
    {
        if (SessionIsRunning()) return;
        var run = SelectedRun();
        // Only runs waiting on a review outcome, or stopped before it by a pass rejection, can
        // continue to review, and they resume at the current stage, not at the retry stage.
        if (run is null || !run.CanRetry || run.Recovery is not (Recovery.ReviewWithNotes or Recovery.ReviewApproved or Recovery.PassRejected)) return;
        if (!string.IsNullOrWhiteSpace(task.Text)) guidance.Text = task.Text.Trim();
        // The confirmation and the new account apply to StageIndex, the stage being resumed.
        var selection = await ConfirmRetryAsync(run.Stages[run.StageIndex], "Continue to review");
        if (selection is null) return;
        run = SelectRetryAccount(run, run.StageIndex, selection);
        await ExecuteAsync(run, guidance.Text?.Trim() ?? "", continueToReview: true);
    }

    private async Task CompleteHandoffAsync(WorkflowRun run)
    {
        var dialog = new Window { Title = "Freebuff · interactive handoff", Width = 880, Height = 730, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var prompt = MultiLine(180, "");
        prompt.Text = run.HandoffPrompt;
        prompt.IsReadOnly = true;
        // The pasted report is capped at 50,000 characters.
        var final = MultiLine(180, "Paste Freebuff's final report, including the requested completion or review marker");
        final.MaxLength = 50_000;
        var confirmed = new CheckBox { Content = "I finished this Freebuff session and reviewed its result." };
        var error = Text("", 12, Accent);
        var content = Stack(12,
            Text("Your turn · Freebuff", 26, Accent),
            Text("Copy the prompt, open the project terminal, and choose the account and model in Freebuff. Return its report when finished.", 14, Muted),
            prompt,
            Row(Button("Copy stage prompt", async () => { if (Clipboard is not null) await Clipboard.SetTextAsync(run.HandoffPrompt); }),
                Button("Open Freebuff terminal", () => { SignInTerminal.Open(AccountProfiles.ProjectTerminalCommand(run.Project)); return Task.CompletedTask; })),
            final, confirmed, error,
            Row(Button("Verify files and continue", () =>
            {
                // The dialog only returns the report when the box is ticked and the text is not
                // blank; Close returns null, so nothing runs.
                if (confirmed.IsChecked != true || string.IsNullOrWhiteSpace(final.Text)) error.Text = "Paste the report and confirm the session has finished.";
                else dialog.Close(final.Text);
                return Task.CompletedTask;
            }), Button("Close", () => { dialog.Close(); return Task.CompletedTask; })));
        content.Margin = new Thickness(20);
        dialog.Content = new ScrollViewer { Content = content };
        var report = await dialog.ShowDialog<string?>(this);
        // The report travels as interactiveReport with empty instructions, and ExecuteAsync
        // continues the run with it.
        if (report is not null) await ExecuteAsync(run, "", interactiveReport: report);
    }

    /// <summary>Store one retry's account, model, effort, setup and browser-testing choices on that stage alone.</summary>
    private WorkflowRun SelectRetryAccount(WorkflowRun run, int index, RetryChoice selected)
    {
        // The stages are copied into a new array and the run is rebuilt with with, so the run
        // passed in keeps its original stages.
        var updated = run.Stages.ToArray();
        accounts.Resolve(updated[index].Agent, selected.Id);
        updated[index] = updated[index] with { ProfileId = selected.Id, Model = selected.Model, Effort = selected.Effort, AllowProjectSetup = selected.AllowProjectSetup, BrowserTesting = selected.BrowserTesting };
        return run with { Stages = updated };
    }
}
