using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.IO.Pipes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Pelnotro.Native;
using SkiaSharp;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Collapses or restores the inspector column and hides secondary panels as the window shrinks.
    /// The width and height thresholds are fixed pixel values, and each panel has its own cut-off.
    /// </summary>
    private void AdjustInspector()
    {
        if (chatGrid is null)
            return;
        var visible = Bounds.Width >= 1240;
        var definition = chatGrid.ColumnDefinitions[2];
        // Only widths of at least 240 are remembered. When the column is collapsed to 0, the last
        // user-dragged width survives and is restored on the next widening.
        if (definition.Width.Value >= 240)
            lastInspectorWidth = definition.Width.Value;
        definition.MinWidth = visible ? 240 : 0;
        definition.MaxWidth = 550;
        definition.Width = new(visible ? lastInspectorWidth : 0);
        inspectorHost.IsVisible = visible;
        inspectorSplitter.IsVisible = visible;
        // Column 1 holds the splitter, so its 6-pixel track is removed together with the
        // inspector.
        chatGrid.ColumnDefinitions[1].Width = new(visible ? 6 : 0);
        workspaceBadge.IsVisible = Bounds.Height >= 900;
        status.IsVisible = Bounds.Height >= 850;
        flow.IsVisible = Bounds.Height >= 720;
        processInfo.IsVisible = Bounds.Height >= 850;
        // The stop action needs both enough height and a running selected run.
        processAction.IsVisible = Bounds.Height >= 850 && SelectedRun() is { Status: RunStatus.Running };
        if (projectActionsBar is not null)
            projectActionsBar.IsVisible = Bounds.Height >= 900;
        if (allowanceCard is not null)
            allowanceCard.IsVisible = Bounds.Height >= 780;
    }

    private void RenderWorld()
    {
        world.Children.Clear();
        world.Children.Add(Text("YOUR AGENTS, ONE WORKSPACE", 11, Accent));
        world.Children.Add(Text("Agents World.", 29));
        world.Children.Add(Text("Follow reported actions, handoffs, and verified results.", 14, Muted));
        var run = SelectedRun();
        var header = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
            ColumnSpacing = 14,
            Cursor = new(StandardCursorType.Hand)
        };
        header.Children.Add(LineIcon(UiIcons["chat"], Accent, 26));
        var headerText = Stack(2,
            Text(currentSession?.Title ?? "Choose a chat", 18),
            Text(PreviewExcerpt((run?.Detail ?? "Start a task in Chat.").Replace('\n', ' '), 160), 13, Muted));
        Grid.SetColumn(headerText, 1);
        header.Children.Add(headerText);
        var chevron = LineIcon(UiIcons["chevron"], Muted, 18);
        Grid.SetColumn(chevron, 2);
        header.Children.Add(chevron);
        header.PointerPressed += (_, _) => Navigate("Chat");
        world.Children.Add(Frame(header));
        // With no selected run, the configured stages are shown instead, all as queued.
        foreach (var (stage, index) in (run?.Stages ?? stages.ToArray()).Select((stage, index) => (stage, index)))
        {
            // Stages below Completed.Length take their saved result. The stage at StageIndex takes
            // Current, and later stages get no detail.
            var detail = run is not null && index < run.Completed.Length ? run.Completed[index] : run?.StageIndex == index ? run.Current : null;
            var statusText = run is not null && index < run.Completed.Length ? "✓ Completed" : run?.StageIndex == index ? StatusLabel(run.Status) : "Queued";
            // A profile counts only if both agent and id match the stage. Otherwise the stage
            // falls back to the default CLI account label.
            var account = store.ReadProfiles().FirstOrDefault(profile => profile.Agent == stage.Agent && profile.Id == stage.ProfileId)?.Name
                ?? "Default CLI account";
            var badge = new Border
            {
                Width = 58,
                Height = 58,
                CornerRadius = new(12),
                Background = Brush.Parse("#16222E"),
                BorderBrush = Brush.Parse("#33475A"),
                BorderThickness = new(1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = $"{index + 1:00}",
                    FontSize = 22,
                    Foreground = Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var details = Stack(4,
                Row(AgentMark(stage.Agent), Text("  " + stage.Agent, 20, Accent), Pill(statusText.Replace("✓ ", ""),
                    statusText.Contains("Completed") ? Green : statusText == "Queued" ? Muted : Accent, 11)),
                Text(stage.Name + " · " + stage.Role, 14),
                Text((stage.Model.Length == 0 ? "CLI default model" : stage.Model) + " · " + account, 12, Muted),
                Text(PreviewExcerpt((detail?.Report ?? (run?.StageIndex == index
                    ? activities.GetValueOrDefault(run.Id, run.Detail)
                    : "Waiting for this stage")).Replace('\n', ' '), 240), 12, Muted));
            var configure = IconButton("Configure stage", "gear", () =>
            {
                stageList.SelectedIndex = index;
                Navigate("Workflows");
                return Task.CompletedTask;
            });
            configure.VerticalAlignment = VerticalAlignment.Center;
            var card = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 16 };
            card.Children.Add(badge);
            Grid.SetColumn(details, 1);
            card.Children.Add(details);
            Grid.SetColumn(configure, 2);
            card.Children.Add(configure);
            // The handoff button appears only on the active stage, and only while the run is
            // waiting for a human handoff.
            if (run?.StageIndex == index && run.Recovery == Recovery.HumanHandoffRequired)
                details.Children.Add(Button("Open Freebuff handoff", () => CompleteHandoffAsync(run)));
            world.Children.Add(Frame(card));
        }
        if (run?.Activities.Length > 0)
        {
            world.Children.Add(Text("Reported activity", 18, Accent));
            // Only the last 12 activities are listed, to keep the panel short.
            foreach (var item in run.Activities.TakeLast(12))
                world.Children.Add(Frame(Stack(5, Text($"{item.Time.ToLocalTime():HH:mm:ss} · {item.Kind}", 11, Muted), Text(item.Message, 13))));
        }
    }

    private void LoadSessionFields()
    {
        if (currentSession is null)
            return;
        // While this flag is set, FlushSession returns early. Change handlers fired by the field
        // assignments below cannot then save half-loaded values back into the session.
        loadingSession = true;
        DropSuggestion();
        project.Text = currentSession.Settings.Project;
        task.Text = currentSession.Draft;
        chatTitle.Text = currentSession.Title;
        stages.Clear();
        stages.AddRange(currentSession.Settings.Stages);
        // The budget is stored in tokens but edited in millions. For example, 2_500_000 shows as
        // 2.5.
        tokenBudgetBox.Value = currentSession.Settings.TokenBudget / 1_000_000M;
        RefreshTrackerBar();
        loadingSession = false;
        // The fields now match the stored session, so nothing is pending to save.
        sessionDirty = false;
        RefreshSuggestAccess();
    }

    private void FlushSession()
    {
        if (currentSession is null || loadingSession)
            return;
        // A blank title keeps the existing one rather than saving an empty title.
        var title = string.IsNullOrWhiteSpace(chatTitle.Text) ? currentSession.Title : chatTitle.Text.Trim();
        SaveCurrentSession(currentSession with
        {
            Settings = Settings(),
            Draft = task.Text ?? "",
            Title = title
        });
        sessionDirty = false;
    }

    private void SaveCurrentSession(ChatSession session)
    {
        store.SaveSession(session);
        currentSession = session;
        // Replaces the cached entry with the same id, or appends it if it is new.
        var index = sessions.FindIndex(item => item.Id == session.Id);
        if (index < 0)
            sessions.Add(session);
        else
            sessions[index] = session;
        RefreshSessionList();
    }

    private Task CreateChatAsync()
    {
        // Saves pending edits to the current chat before the new chat becomes current.
        FlushSession();
        var settings = Settings();
        var projectRoot = selectedProjectRoot ?? ChatProjects.Root(settings);
        // A new chat starts at the project root, with no worktree branch or source project carried
        // over.
        var session = store.CreateSession(settings with { Project = projectRoot, SourceProject = "", WorktreeBranch = "" });
        sessions.Insert(0, session);
        SwitchSession(session.Id);
        return Task.CompletedTask;
    }

    private void SwitchSession(Guid id)
    {
        // Reselecting the current chat only navigates. This skips the flush and reload, which
        // would reset scroll and selection state.
        if (currentSession?.Id == id)
        {
            Navigate("Chat");
            return;
        }
        // Must run before currentSession is replaced, or the edits would be written into the newly
        // selected chat.
        FlushSession();
        // First throws if the id is not in the cached list.
        currentSession = sessions.First(session => session.Id == id);
        selectedProjectRoot = ChatProjects.Root(currentSession.Settings);
        forceChatSelection = true;
        store.SaveSelectedSession(id);
        LoadSessionFields();
        // -1 clears the stage selection when the chat has no stages.
        RefreshStages(stages.Count == 0 ? -1 : 0);
        RefreshRuns();
        RefreshSessionList();
        Navigate("Chat");
    }

    private void RefreshSessionList()
    {
        SyncProjectTree();
        sessionActivity.Text = activeRuns.Count == 0 ? "● Ready" : $"● {activeRuns.Count} running";
    }

    /// <summary>
    /// A session counts as running if any active run id belongs to a run of the current chat.
    /// </summary>
    private bool SessionIsRunning() => activeRuns.Keys.Any(id =>
        runs.Any(run => run.Id == id && run.SessionId == currentSession?.Id));

    private void StopSelectedSession()
    {
        // Cancels only the sources of runs in the current chat. Runs in other chats keep going.
        foreach (var (id, source) in activeRuns)
            if (runs.Any(run => run.Id == id && run.SessionId == currentSession?.Id))
                source.Cancel();
    }

    private void RenderConversation()
    {
        if (currentSession is null || chatContent is null)
            return;
        // Measured before the messages are rebuilt. Auto-scroll then happens only if the user was
        // already within 120 pixels of the bottom, so reading older messages is not interrupted.
        var nearBottom = messageScroll.Extent.Height - messageScroll.Viewport.Height - messageScroll.Offset.Y < 120;
        messages.Children.Clear();
        var sessionRuns = SessionRuns().Reverse().ToArray();
        if (sessionRuns.Length == 0)
        {
            using var iconStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://pelnotro-agents-hub-native/Assets/icon.png"));
            var empty = Stack(16,
                new Image { Source = new Avalonia.Media.Imaging.Bitmap(iconStream), Width = 72, Height = 72 },
                Text("What shall we build?", 25, Accent),
                Text("Describe your task, or customize the workflow first. Follow reports and verified changes here.", 14, Muted),
                Row(Button("Choose a starter workflow ↗", ShowTemplatesAsync), Button("Configure your workflow ↗", () =>
                {
                    Navigate("Workflows");
                    return Task.CompletedTask;
                })));
            empty.Margin = new(25, 50, 25, 25);
            empty.MaxWidth = 480;
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            messages.Children.Add(empty);
        }
        foreach (var run in sessionRuns)
        {
            // Tasks longer than 260 characters collapse behind an expander with a 180-character
            // header.
            if (run.Task.Length > 260)
            {
                messages.Children.Add(new Expander
                {
                    Header = "You · " + PreviewExcerpt(run.Task.Replace('\n', ' '), 180),
                    Content = MessageCard("Full task", run.Task, Accent)
                });
            }
            else
            {
                messages.Children.Add(MessageCard("You", run.Task, Accent));
            }
            // Current is appended and then filtered by type, which drops it when no stage is in
            // progress.
            foreach (var result in run.Completed.Append(run.Current).OfType<StageResult>())
            {
                var content = result.Report;
                if (result.Diagnostics.Length > 0)
                    content += "\n\n" + result.Diagnostics;
                if (result.Changes.Length > 0)
                    content += "\n\n" + string.Join("\n", result.Changes.Take(20).Select(change => change.Kind + " · " + change.Path));
                messages.Children.Add(MessageCard($"{result.Agent} · {result.Name} · {result.Account}", content, Brush.Parse("#75ABDC")));
            }
            if (run.Status is RunStatus.Failed or RunStatus.Skipped)
                messages.Children.Add(MessageCard(StatusLabel(run.Status), run.Detail, Brush.Parse("#ED8D8E")));
        }
        flow.Children.Clear();
        var viewed = SelectedRun();
        var visibleStages = viewed?.Stages ?? stages.ToArray();
        for (var i = 0; i < visibleStages.Length; i++)
        {
            var stage = visibleStages[i];
            var state = viewed is not null && i < viewed.Completed.Length ? "✓" : $"{i + 1}";
            var card = new Border
            {
                Padding = new(10, 8),
                Margin = new(0, 0, 8, 6),
                Background = Brush.Parse("#141F2A"),
                BorderBrush = Brush.Parse("#33475A"),
                BorderThickness = new(1),
                CornerRadius = new(7),
                Child = Text($"{state}  {stage.Name} · {stage.Agent}", 12, i == viewed?.StageIndex ? Accent : Muted)
            };
            // Copies the loop index so each click handler keeps its own stage number instead of
            // the final value of i.
            var selected = i;
            card.PointerPressed += (_, _) =>
            {
                // A saved run may have more stages than the current configuration, so the index is
                // checked before selecting.
                if (selected < stages.Count)
                    stageList.SelectedIndex = selected;
                // When the inspector is hidden on narrow windows, stage details are reached
                // through the Workflows page instead.
                if (!inspectorHost.IsVisible)
                    Navigate("Workflows");
            };
            flow.Children.Add(card);
        }
        if (nearBottom)
        {
            // Posted at background priority so the new messages are laid out before scrolling.
            // Scrolling immediately would use the old extent.
            Dispatcher.UIThread.Post(() => messageScroll.ScrollToEnd(), DispatcherPriority.Background);
        }
        ShowRun();
        _ = RefreshPreflightAsync();
    }

    /// <summary>
    /// Cuts to limit characters and appends an ellipsis. For example, a 300-character text with
    /// limit 240 becomes 240 characters plus "…".
    /// </summary>
    private static string PreviewExcerpt(string text, int limit) => text.Length > limit ? text[..limit] + "…" : text;

    private void RefreshProcessPreview()
    {
        var run = SelectedRun();
        processPanel.IsVisible = run is not null;
        processAction.IsVisible = Bounds.Height >= 850 && run?.Status == RunStatus.Running;
        if (run is null)
        {
            RefreshLog();
            RefreshStageDetails();
            RefreshPreview();
            return;
        }
        // Clamped because StageIndex can reach Stages.Length once every stage has finished. For
        // example, index 3 with 3 stages shows stage 3.
        var index = Math.Min(run.StageIndex, run.Stages.Length - 1);
        var current = run.Stages[index];
        processTitle.Text = run.Status == RunStatus.Completed
            ? "✓ Workflow completed"
            : $"{StatusLabel(run.Status)} · {current.Name}";
        processInfo.Text = $"Stage {index + 1}/{run.Stages.Length} · {current.Agent} · {(current.Model.Length == 0 ? "CLI default model" : current.Model)} · {(current.Effort.Length == 0 ? "default effort" : current.Effort + " effort")}";
        processPulse.IsVisible = run.Status == RunStatus.Running;
        // Fresh input is input minus cached tokens. For example, 12,000 in with 3,000 cached shows
        // 9,000 fresh + 3,000 cached.
        processStats.Text = (run.Progress.Length > 0 ? run.Progress : "") +
            (run.InputTokens > 0 ? $"{(run.Progress.Length > 0 ? " · " : "")}tokens {FormatTokens(run.InputTokens - run.CachedTokens)} fresh in{(run.CachedTokens > 0 ? " + " + FormatTokens(run.CachedTokens) + " cached" : "")} / {FormatTokens(run.OutputTokens)} out{(run.TokenBudget > 0 ? " · budget " + FormatTokens(run.TokenBudget) : "")}" : "");
        // Turns red once fresh input reaches the budget. A budget of 0 means no limit and never
        // turns red.
        processStats.Foreground = run.TokenBudget > 0 && run.InputTokens - run.CachedTokens >= run.TokenBudget ? Brush.Parse("#ED8D8E") : Muted;
        processStats.Margin = new(12, 0);
        processAction.Text = PreviewExcerpt(run.Detail, 240);
        processEvents.Text = run.Activities.Length == 0
            ? "No CLI activity was recorded for this saved run. Retry resumes its pending stage."
            : string.Join("\n\n", run.Activities.TakeLast(60).Select(item => $"{item.Time.ToLocalTime():HH:mm:ss} · {item.Kind}\n{item.Message}"));
        UpdateElapsed();
        RefreshLog();
        RefreshStageDetails();
        RefreshPreview();
        // The badge describes a git worktree only when the chat has a branch. Otherwise it
        // describes a plain project folder.
        workspaceBadge.Text = currentSession?.Settings.WorktreeBranch is { Length: > 0 } branch
            ? $"Git worktree · {branch} · source {currentSession.Settings.SourceProject}"
            : "Project folder · chats and stage history are saved locally";
    }

    private void UpdateElapsed()
    {
        if (SelectedRun() is not { } run)
            return;
        if (run.Status == RunStatus.Running && run.StageStartedAt is { } started)
        {
            var span = DateTimeOffset.UtcNow - started;
            // Minutes come from TotalMinutes, so runs over an hour keep counting. For example, 75
            // minutes 3 seconds shows as 75:03.
            processElapsed.Text = $"Elapsed {(int)span.TotalMinutes:00}:{span.Seconds:00}";
            var latest = run.Activities.LastOrDefault();
            // After 15 seconds without a new activity, a waiting note replaces the stale last
            // message, so a quiet CLI is not read as stuck on that action.
            if (latest is not null && DateTimeOffset.UtcNow - latest.Time > TimeSpan.FromSeconds(15))
                processAction.Text = "Waiting for the CLI to report its next action. The process is still running.";
            else if (latest is not null)
                processAction.Text = PreviewExcerpt(latest.Message.Replace('\n', ' '), 240);
        }
        else
            processElapsed.Text = run.Activities.LastOrDefault() is { } activity ? $"Last activity {activity.Time.ToLocalTime():HH:mm:ss}" : "";
    }

    private Control MessageCard(string heading, string content, IBrush color)
    {
        // Inline text is capped at 6,000 characters to keep the message list responsive. The full
        // report opens in a read-only dialog.
        var value = new SelectableTextBlock { Text = content.Length > 6000 ? content[..6000] + "\n…" : content, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        var panel = Stack(8, Text(heading, 12, color), value);
        if (content.Length > 6000)
        {
            panel.Children.Add(Button("View full report", async () =>
            {
                var text = MultiLine(500);
                text.Text = content;
                text.IsReadOnly = true;
                // NaN lets the text box size to the dialog instead of the fixed height set by
                // MultiLine.
                text.Height = double.NaN;
                var dialog = new Window { Title = heading, Width = 860, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = text };
                await dialog.ShowDialog(this);
            }));
        }
        return Frame(panel);
    }
}
