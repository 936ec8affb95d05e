/*
 * Builds the main window's retry and changed-file review dialogs, runs a workflow on a background
 * thread, and keeps the run list, history list and run panel in step with it. Runs are held in
 * `runs`; `selectedRunId` and `currentSession` decide which one is shown, and `activeRuns` and
 * `activities` track runs that are executing. The engine's run updates flow through `UpdateRun`,
 * which calls `RefreshRuns`, which ends in `ShowRun`, where button states and the report text are
 * rebuilt. Small static helpers build the text blocks, stacks, rows, stage rows and responsive
 * pairs used by these views.
 */
using Avalonia;
using Avalonia.Automation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pelnotro.Native;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a modal retry dialog and returns whatever `RetryChoice` the dialog closes with; its
    /// action and Cancel buttons route through the scope's `Confirm` and `Cancel` handlers.
    /// </summary>
    private async Task<RetryChoice> ConfirmRetryAsync(Stage stage, string action)
    {
        var dialog = new Window { Title = action, Width = 465, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var accountsBox = new ComboBox { MinWidth = 210 };
        SetAccounts(accountsBox, stage.Agent, stage.ProfileId);
        var models = new ComboBox { MaxDropDownHeight = 300, ItemTemplate = ModelLabel };
        var effortBox = new ComboBox { ItemTemplate = ModelLabel };
        // The setup box is visible only for implementation stages, and the browser box only for
        // implementation stages on Codex. The browser box starts checked if the stage already has
        // browser testing or the selected run's current report suggests it.
        var setupBox = new CheckBox { Content = "Allow project dependency setup", IsChecked = stage.AllowProjectSetup, IsVisible = stage.Role == StageRole.Implementation };
        var browserBox = new CheckBox { Content = "Enable isolated browser tests (Codex)", IsChecked = stage.BrowserTesting || BrowserTools.Suggested(SelectedRun()?.Current?.Report), IsVisible = stage.Role == StageRole.Implementation && stage.Agent == Agent.Codex };
        ToolTip.SetTip(browserBox, "Installs/checks private Playwright browser tools before a model request. Replaces the unavailable desktop browser host for this run only.");
        var hint = Text("", 12, Muted);
        var retryGuidance = MultiLine(70, "Optional instructions for this retry");
        // Guidance is prefilled from the main guidance box and capped at 4000 characters.
        retryGuidance.Text = guidance.Text;
        retryGuidance.MaxLength = 4000;
        // The dialog's state and handlers live in its scope. The catalog load starts when the
        // dialog opens and again on every account change; a newer load makes older ones stale.
        var scope = new RetryDialogScope
        {
            window = this, dialog = dialog, stage = stage, accountsBox = accountsBox, models = models, effortBox = effortBox,
            setupBox = setupBox, browserBox = browserBox, hint = hint, retryGuidance = retryGuidance, chosenEffort = stage.Effort
        };
        // Models and efforts are seeded before any SelectionChanged handler is attached, so this
        // first fill cannot fire those handlers.
        scope.SeedModels();
        scope.RefreshEfforts();
        effortBox.SelectionChanged += scope.OnEffortChanged; models.SelectionChanged += scope.OnModelChanged;
        dialog.Opened += scope.OnOpened;
        accountsBox.SelectionChanged += scope.OnAccountChanged;
        var panel = Stack(14,
            Text($"{stage.Name} uses {stage.Agent}. Choose the account and coding model for this stage. Completed stages stay saved.", 15),
            accountsBox, models, Text("Reasoning effort", 12, Muted), effortBox, setupBox, browserBox, hint, retryGuidance,
            Row(Button(action, scope.Confirm), Button("Cancel", scope.Cancel)));
        // The dialog may be as tall as the owner minus 60, but never less than 400: an owner 900
        // high gives 840, and one 420 high gives 400. The ScrollViewer lets taller content scroll.
        panel.Margin = new Thickness(20); dialog.MaxHeight = Math.Max(400, Bounds.Height - 60);
        // This handler is attached after `scope.OnOpened`, so focus moves to the guidance box
        // after the scope's open handling has started.
        dialog.Content = new ScrollViewer { Content = panel }; dialog.Opened += (_, _) => retryGuidance.Focus();
        return await dialog.ShowDialog<RetryChoice>(this);
    }
    /// <summary>
    /// Lists the selected run's changed files with a read-only preview. If the dialog closes with
    /// true, the review is continued.
    /// </summary>
    private async Task ReviewFilesAsync()
    {
        // Without a selected run in the current session there is nothing to review.
        if (SelectedRun() is not { } run) return;
        var files = await engine.ReviewFilesAsync(run, CancellationToken.None);
        var list = new ListBox { ItemsSource = files.Select(file => $"{file.Kind} · {file.Path}").ToArray(), Width = 255 };
        var preview = MultiLine(320, "");
        // NaN clears the fixed 320 height so the preview fills its grid cell.
        preview.Height = double.NaN;
        preview.IsReadOnly = true;
        preview.FontFamily = new FontFamily("monospace");
        preview.Text = files.Length == 0
            ? "No changed files recorded."
            : "Select a file to inspect it.";
        // Each selection starts its own asynchronous load, so several loads can overlap.
        list.SelectionChanged += async (_, _) =>
        {
            var index = list.SelectedIndex;
            if (index < 0) return;
            try
            {
                preview.Text = "Loading…";
                var text = await engine.PreviewFileAsync(run, files[index], CancellationToken.None);
                // A result is shown only if the same file is still selected. If file 0 is picked
                // and then file 2 before file 0 finishes loading, file 0's text is dropped.
                if (list.SelectedIndex == index) preview.Text = text;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            { if (list.SelectedIndex == index) preview.Text = error.Message; }
        };
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12, Margin = new Thickness(14) };
        content.Children.Add(list); Grid.SetColumn(preview, 1); content.Children.Add(preview);
        var dialog = new Window { Title = "Review changed files", Width = 980, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var close = Button("Close file review", () => { dialog.Close(false); return Task.CompletedTask; });
        var actions = Row(close);
        // "Continue to review" appears only for a retryable run whose recovery is PassRejected or
        // ReviewFix. It closes the dialog with true, which triggers `ContinueReviewAsync` below.
        if (run.CanRetry && run.Recovery is Recovery.PassRejected or Recovery.ReviewFix) actions.Children.Add(Button("Continue to review", () => { dialog.Close(true); return Task.CompletedTask; }));
        actions.Margin = new Thickness(14, 0, 14, 14); DockPanel.SetDock(actions, Dock.Bottom);
        // The actions row is added first and docked at the bottom, so the content grid, added
        // last, takes the remaining space.
        var panel = new DockPanel(); panel.Children.Add(actions); panel.Children.Add(content);
        dialog.Content = panel;
        if (await dialog.ShowDialog<bool>(this)) await ContinueReviewAsync();
    }
    /// <summary>
    /// Runs the engine for a run and registers its cancellation source in `activeRuns` under the
    /// run id until the engine returns or throws.
    /// </summary>
    private async Task ExecuteAsync(WorkflowRun run, string instructions, bool continueToReview = false, string interactiveReport = null, bool acceptLimitations = false)
    {
        using var cancellation = new CancellationTokenSource();
        // For a retryable run in the session on screen, the task box is cleared and the session is
        // flushed before execution starts.
        if (run.CanRetry && currentSession?.Id == run.SessionId) { task.Text = ""; FlushSession(); }
        activeRuns.Add(run.Id, cancellation);
        var lastProgress = DateTimeOffset.MinValue;
        try
        {
            Navigate("Chat");
            UpdateRun(run, true);
            // The engine runs on the thread pool, so both callbacks post their UI work to the UI
            // thread instead of touching controls directly.
            await Task.Run(() => engine.ExecuteAsync(run, instructions, next => Dispatcher.UIThread.Post(() => UpdateRun(next)), line =>
            {
                // Progress is throttled. A line arriving less than 300 ms after the last accepted
                // one is dropped, so lines at 0, 100 and 350 ms keep the first and third. The
                // first line is always kept, because `lastProgress` starts at MinValue.
                if (DateTimeOffset.UtcNow - lastProgress < TimeSpan.FromMilliseconds(300)) return;
                lastProgress = DateTimeOffset.UtcNow;
                // Long lines are cut to their first 700 characters plus an ellipsis.
                var summary = line.Length > 700 ? line[..700] + "…" : line;
                Dispatcher.UIThread.Post(() =>
                {
                    activities[run.Id] = summary;
                    if (currentSession?.Id == run.SessionId) RenderConversation();
                });
            }, cancellation.Token, continueToReview, interactiveReport, acceptLimitations));
        }
        finally
        {
            // This cleanup also runs when the engine fails or is cancelled. If closing was
            // requested while runs were stopping, the window closes once the last one ends.
            activeRuns.Remove(run.Id); activities.Remove(run.Id);
            ShowRun(); RenderConversation(); RefreshSessionList();
            if (closingAfterStop && activeRuns.Count == 0) Close();
        }
    }
    /// <summary>
    /// Inserts an unknown run at the front of `runs`, or replaces the stored copy that has the same
    /// id.
    /// </summary>
    private void UpdateRun(WorkflowRun run, bool select = false)
    {
        var index = runs.FindIndex(item => item.Id == run.Id); if (index < 0) runs.Insert(0, run); else runs[index] = run;
        // With `select`, the updated run becomes the selection; otherwise the current selection is
        // kept, falling back to this run when there is none.
        if (currentSession?.Id == run.SessionId) { RefreshRuns(select ? run.Id : selectedRunId ?? run.Id); RenderConversation(); }
        RefreshSessionList();
        if (activePage == "Agents World") RenderWorld();
    }
    /// <summary>
    /// Runs of the current session, newest first.
    /// </summary>
    private WorkflowRun[] SessionRuns() => [.. runs.Where(run => run.SessionId == currentSession?.Id).OrderByDescending(run => run.Created)];
    private void RefreshRuns(Guid? selected = null)
    {
        var sessionRuns = SessionRuns();
        // A requested run stays selected only if it belongs to this session; otherwise the newest
        // run is chosen, or null if the session has none.
        selectedRunId = selected is not null && sessionRuns.Any(run => run.Id == selected) ? selected : sessionRuns.FirstOrDefault()?.Id;
        // `updatingHistory` stays true while ItemsSource and SelectedIndex are reset, marking
        // these as programmatic changes. The index is -1 when nothing is selected.
        updatingHistory = true; history.ItemsSource = sessionRuns.Select(run => $"{run.Created:MMM d HH:mm} · {StatusLabel(run.Status)}\n{ShortTask(run.Task)}").ToArray();
        history.SelectedIndex = Array.FindIndex(sessionRuns, run => run.Id == selectedRunId); updatingHistory = false; ShowRun();
    }
    /// <summary>
    /// Keeps only the trimmed first line of the task; a 40-character line becomes its first 30
    /// characters plus an ellipsis.
    /// </summary>
    private static string ShortTask(string value) => value.Split('\n')[0].Trim() is var first && first.Length > 30 ? first[..30] + "…" : first;
    /// <summary>
    /// A run counts as selected only if it also belongs to the current session.
    /// </summary>
    private WorkflowRun SelectedRun() => runs.FirstOrDefault(run => run.Id == selectedRunId && run.SessionId == currentSession?.Id);
    private void ShowRun()
    {
        var run = SelectedRun();
        status.Text = run is null ? "Select a run to view its report." : StatusLabel(run.Status) + " · " + PreviewExcerpt(run.Detail.Replace('\n', ' '), 220);
        // The retry button is hidden only for PassRejected runs. It is enabled when the session is
        // idle and the run is retryable or needs a human handoff.
        retryButton.IsVisible = run is null || run.Recovery != Recovery.PassRejected;
        retryButton.IsEnabled = !SessionIsRunning() && (run?.CanRetry == true || run?.Recovery == Recovery.HumanHandoffRequired);
        reviewFilesButton.IsEnabled = !SessionIsRunning() && run is not null;
        // The `is ... or ...` pattern applies to Recovery alone, so this reads as CanRetry and
        // (PassRejected or ReviewFix).
        continueReviewButton.IsVisible = run?.CanRetry == true && run.Recovery is Recovery.PassRejected or Recovery.ReviewFix;
        continueReviewButton.IsEnabled = !SessionIsRunning();
        acceptLimitsButton.IsVisible = HasOpenItems(run);
        acceptLimitsButton.IsEnabled = !SessionIsRunning();
        retryButton.Content = run?.Recovery switch { Recovery.Verification => "Rerun verification", Recovery.ReviewFix => "Rerun implementation", Recovery.HumanHandoffRequired => "Complete Freebuff handoff", Recovery.HardPolicyRejected => "Retry after resolving", _ => "Retry stage" };
        runButton.IsEnabled = !SessionIsRunning();
        stopChatButton.IsEnabled = SessionIsRunning();
        RefreshSuggestButton();
        globalStatus.Text = run is null ? "Ready" : StatusLabel(run.Status);
        // `recoveryPanel` may be null, so it is checked first; it is shown for every run that is
        // not completed.
        if (recoveryPanel is not null) recoveryPanel.IsVisible = run is not null && run.Status != RunStatus.Completed;
        guidance.IsVisible = false;
        // The run button's label follows the pending recovery step for retryable runs; otherwise
        // it starts a new workflow.
        runButton.Content = run?.CanRetry == true ? run.Recovery switch
        {
            Recovery.PassRejected => "Continue to review ↗",
            Recovery.ReviewFix => "Rerun implementation ↗",
            Recovery.Verification => "Rerun verification ↗",
            Recovery.HardPolicyRejected => "Retry after resolving ↗",
            _ => "Continue pending stage ↗"
        } : "Run workflow ↗";
        task.PlaceholderText = run?.CanRetry == true ? "Add guidance and continue the pending stage — completed work stays saved…" : "Message PELNOTRO — describe a feature, fix, or follow-up…";
        RefreshProcessPreview();
        UpdateHeaderState();
        RenderRunView();
        if (run is null) { report.Text = ""; return; }
        // The report covers completed stages plus the current stage, when there is one.
        var stages = run.Current is null ? run.Completed : [.. run.Completed, run.Current];
        var details = stages.Select(result => $"{result.Name} ({result.Agent} · {result.Account})\n{result.Report}\n{result.Diagnostics}\n{string.Join("\n", result.Changes.Select(file => "  " + file.Kind + ": " + file.Path))}");
        var revision = run.ReviewFeedback is null ? "" : $"Previous review\n{run.ReviewFeedback.Report}\n\n";
        var manual = run.ManualReviewChanges.Length == 0 ? "" : $"Manual review edits\n{string.Join("\n", run.ManualReviewChanges.Select(file => "  " + file.Kind + ": " + file.Path))}\n{run.ManualVerification}\n\n";
        var outcome = run.Outcome is { IsEmpty: false } ? $"Open items\n{run.Outcome.Describe()}\n\n" : "";
        var limitations = run.Limitations.Length == 0 ? "" : $"Recorded limitations (shown to the reviewer)\n{string.Join("\n", run.Limitations.Select(item => "  • " + item))}\n\n";
        // Section order: project, task, previous review, manual edits, open items, limitations,
        // then one block per stage separated by rules. Empty sections contribute nothing.
        report.Text = $"{run.Project}\n\n{run.Task}\n\n{revision}{manual}{outcome}{limitations}" + string.Join("\n\n────────────\n\n", details);
    }
    /// <summary>
    /// Expected I/O, argument, state, permission and Win32 errors become notice text in three
    /// places, and also on the Connections page when it is active; other exceptions propagate.
    /// </summary>
    private async Task GuardAsync(Func<Task> action) { try { await action(); } catch (Exception error) when (error is IOException or ArgumentException or InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { notice.Text = status.Text = workflowNotice.Text = error.Message; if (activePage == "Connections") connectionNotice.Text = error.Message; } }
    /// <summary>
    /// Every click of a button made here goes through `GuardAsync`.
    /// </summary>
    private Button Button(string caption, Func<Task> action) { var result = new Button { Content = caption }; result.Click += async (_, _) => await GuardAsync(action); return result; }
    private static TextBlock Text(string text, double size, IBrush color = null) => new() { Text = text, FontSize = size, Foreground = color ?? Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private static TextBox MultiLine(double height, string watermark) => new() { Height = height, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, PlaceholderText = watermark };
    private static StackPanel Stack(double spacing, params Control[] controls) { var panel = new StackPanel { Spacing = spacing }; foreach (var control in controls) panel.Children.Add(control); return panel; }
    /// <summary>
    /// Row overwrites each control's Margin with a right and bottom gap, replacing any margin set
    /// earlier.
    /// </summary>
    private static WrapPanel Row(params Control[] controls) { var panel = new WrapPanel { Orientation = Orientation.Horizontal }; foreach (var control in controls) { control.Margin = new Thickness(0, 0, 8, 6); panel.Children.Add(control); } return panel; }
    /// <summary>
    /// Builds one stage line: a numbered circle, a rail joining it to the next row, the agent mark
    /// and a caption. With count 3, the row at index 2 gets a transparent rail.
    /// </summary>
    private static Control StageRow(int index, Stage stage, int count)
    {
        var dot = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), BorderBrush = Accent, BorderThickness = new Thickness(1.5), Child = new TextBlock { Text = (index + 1).ToString(), FontSize = 11, Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        var rail = new Border { Width = 2, Height = 12, Background = index < count - 1 ? Brush.Parse("#3A4B5E") : Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center };
        var numberColumn = Stack(2, dot, rail);
        var name = Text(stage.Name.Length > 0 ? stage.Name : "Unnamed stage", 13);
        name.MaxLines = 1; name.TextTrimming = TextTrimming.CharacterEllipsis;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), ColumnSpacing = 10 };
        grid.Children.Add(numberColumn);
        var mark = AgentMark(stage.Agent, 30); mark.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(mark, 1); grid.Children.Add(mark);
        var caption = Stack(1, name, Text($"{stage.Role} · {stage.Agent}", 11, Muted)); caption.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(caption, 2); grid.Children.Add(caption);
        return grid;
    }
    private Button ToolButton(string path, string label, Func<Task> action)
    {
        // The text caption is replaced by an icon; the label survives as the tooltip and as the
        // automation name read by assistive tools.
        var button = Button(label, action); button.Content = LineIcon(path, Brushes.White); button.Padding = new Thickness(9, 8);
        ToolTip.SetTip(button, label); AutomationProperties.SetName(button, label); return button;
    }
    /// <summary>
    /// Places two controls side by side, or stacks the second under the first on narrow widths.
    /// </summary>
    private static Control Pair(Control first, Control second)
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 10, RowDefinitions = new RowDefinitions("Auto,Auto") };
        grid.Children.Add(first); grid.Children.Add(second); bool? wide = null;
        void Layout(double width)
        {
            // Below 520 the controls stack. `wide` caches the last mode so the grid is rebuilt
            // only when the mode changes; starting at null makes the first call always apply.
            var stacked = width < 520; if (wide == !stacked) return; wide = !stacked;
            grid.ColumnDefinitions = stacked ? new ColumnDefinitions("*") : new ColumnDefinitions("*,*");
            second.Margin = stacked ? new Thickness(0, 8, 0, 0) : default;
            grid.RowDefinitions = stacked ? new RowDefinitions("Auto,Auto") : new RowDefinitions("Auto");
            Grid.SetColumn(second, stacked ? 0 : 1); Grid.SetRow(second, stacked ? 1 : 0);
        }
        // Width 0 gives the stacked layout until the first size change reports a real width.
        Layout(0); grid.SizeChanged += (_, args) => Layout(args.NewSize.Width);
        return grid;
    }
}
