/*
 * Turns a run's stages and activity events into a tree of stage nodes, each with four category
 * groups holding one node per event, and keeps the text pane on the selected node's detail. The
 * same stage index picks which stored log is shown in a dialog or saved to a file. The rest drives
 * workflow suggestions: the task box enables a button, and a click either shows a local guided
 * question or, after a one-time consent, asks the server. The answer becomes a card whose buttons
 * replace the chat's stages. The fields suggestRequest and suggestedFor, and the kept pelnotroFlow
 * with its chat and task, tie these steps together, and DropSuggestion resets the first two along
 * with the card.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

// Watch a running workflow: the flow structure with each stage, and the
// full conversation of the selected stage, which streams while it runs.
sealed partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the tree only when the run or its stage count changes. Otherwise it updates titles
    /// and details in place and adds nodes only for events not seen yet, so selection survives each
    /// refresh. Event nodes are keyed by the activity itself in eventNodes, which lets a later call
    /// find them again.
    /// </summary>
    private void RefreshStageDetails()
    {
        // Bindings can update text after the startup status callback; only
        // rebuild detail trees for certain workflow/state changes.
        if (workspaceTabs is null)
            return;

        var run = SelectedRun();
        // With no run selected, the chat's own configured stages are shown, all as Queued and with
        // no events.
        var stageSource = run?.Stages ?? stages.ToArray();
        // Switching run, or going from no run to one, or a change in stage count discards every
        // node, so no event node from another run stays in the tree.
        if (detailRun != run?.Id || stageNodes.Count != stageSource.Length)
        {
            // The flag stays set while the selection is cleared and the lists are emptied, and is
            // lowered once the new stage nodes exist.
            this.changingStageSelection = true;
            this.stageTree.SelectedItem = null;
            this.stageNodes.Clear();
            this.eventNodes.Clear();
            detailRun = run?.Id;
            // -1 matches no stage, so the next automatic selection of the active stage posts a
            // fresh expand request.
            this.autoExpandedStage = -1;

            for (var index = 0; index < stageSource.Length; index++)
            {
                var stageNode = new StageNode(index, "Stage", stageSource[index].Name);
                // The Result group must stay last in this order, because the code below finds it
                // as Children[^1].
                foreach (var group in new (string Kind, string Label)[]
                {
                    ("Setup", "Prerequisites & setup"),
                    ("Actions", "Agent actions / output"),
                    ("Verification", "Verification"),
                    ("Result", "Result / blockers")
                })
                    stageNode.Children.Add(new StageNode(index, group.Kind, group.Label));
                this.stageNodes.Add(stageNode);
            }
            this.changingStageSelection = false;
        }

        var events = run?.Activities ?? [];
        // IsNew is used as a predicate over the stored keys. Each key it accepts has its node
        // removed from every group and from eventNodes; if that activity is still among the
        // events, the loop below creates its node again.
        var progress = new StageProgress { owner = this, events = events };
        // ToArray takes a snapshot of the keys, because the dictionary is changed inside the loop.
        foreach (var obsolete in this.eventNodes.Keys
            .Where(progress.IsNew).ToArray())
        {
            foreach (var stageNode in this.stageNodes)
                foreach (var group in stageNode.Children)
                    group.Children.Remove(this.eventNodes[obsolete]);
            this.eventNodes.Remove(obsolete);
        }

        for (var index = 0; index < stageSource.Length; index++)
        {
            var stage = stageSource[index];
            var stageNode = this.stageNodes[index];
            var inStage = new StageFilter { i = index };
            // A stage below Completed.Length uses its stored result, the active stage uses
            // run.Current (which may be null), and later stages get none. With three completed and
            // StageIndex 3, stages 0 to 2 use Completed, stage 3 uses Current and stage 4 gets
            // null.
            var result = run is not null && index < run.Completed.Length
                ? run.Completed[index]
                : run?.StageIndex == index ? run.Current
                : null;
            // The same three cases give the label. With Completed.Length 2 and StageIndex 2, stage
            // 0 reads Completed, stage 2 reads its run-status label and stage 3 reads Queued.
            var state = run is not null && index < run.Completed.Length
                ? "Completed"
                : run?.StageIndex == index ? StatusLabel(run.Status)
                : "Queued";

            // One-based, two-digit numbering: stage index 0 named Build in state Queued becomes
            // "01 Build · Queued".
            stageNode.Title = $"{index + 1:00} {stage.Name} · {state}";
            // This header is reused at the top of the stage detail, of every group detail and of
            // the result group. An empty model or effort is shown as CLI default.
            var setup = $"{stage.Name} · {stage.Agent}\n"
                      + $"Model: {(stage.Model.Length == 0 ? "CLI default" : stage.Model)}\n"
                      + $"Effort: {(stage.Effort.Length == 0 ? "CLI default" : stage.Effort)}\n"
                      + $"State: {state}\n";
            // The stage detail lists the events IsInStage accepts, while the groups below are
            // filled through BelongsToStage. These are two separate predicates.
            stageNode.Detail = setup + "\n" + FormatActivities(events.Where(inStage.IsInStage));

            if (result is not null)
            {
                var resultNode = stageNode;
                // resultNode is the stage node itself, so the final report and diagnostics go into
                // the stage's own detail; the Result group receives them again further down.
                resultNode.Detail += "\n\nFinal report\n" + result.Report
                                   + "\n\n" + result.Diagnostics;
            }
            else if (run?.StageIndex == index && run.Status != RunStatus.Running)
                stageNode.Detail += "\n\n" + run.Detail;

            // Open items are listed only on the active stage, and only when the outcome is not
            // empty.
            if (run?.StageIndex == index && run.Outcome is { IsEmpty: false })
                stageNode.Detail += "\n\nOpen items\n" + run.Outcome.Describe();

            foreach (var activity in events.Where(inStage.BelongsToStage))
            {
                // Maps an activity kind to one of the four groups; any kind not named here lands
                // in Actions.
                var category = activity.Kind switch
                {
                    "Environment" or "Stage" => "Setup",
                    "Verification" => "Verification",
                    "Waiting" or "Stopped" or "Attention" or "Workflow" => "Result",
                    _ => "Actions"
                };
            // An event already in eventNodes is left as it is, so its node keeps the group and
            // text from when it was first seen.
            if (!this.eventNodes.TryGetValue(activity, out var eventNode))
            {
                // The title holds the clock time, the kind and a one-line excerpt of the message
                // passed through PreviewExcerpt with 90. The detail holds the full date and the
                // whole message.
                eventNode = new StageNode(index, "Event",
                    $"{activity.Time.ToLocalTime():HH:mm:ss} {activity.Kind} · {PreviewExcerpt(activity.Message.Replace('\n', ' '), 90)}")
                {
                    Detail = $"{activity.Time.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {stage.Name} · {activity.Kind}\n\n{activity.Message}"
                };
                this.eventNodes.Add(activity, eventNode);
                // Enumerable.First throws when no group matches the category, so every category
                // the switch produces needs a group created above.
                stageNode.Children.First(new CategoryFilter { category = category }.Matches).Children.Add(eventNode);
            }
            }

            // Group titles and details are recomputed on every call, so counts follow new events:
            // a Verification group with three events reads "Verification (3)".
            foreach (var group in stageNode.Children)
            {
                var groupTitle = group.Kind switch
                {
                    "Setup" => "Prerequisites & setup",
                    "Actions" => "Agent actions / output",
                    "Verification" => "Verification",
                    _ => "Result / blockers"
                };
                group.Title = $"{groupTitle} ({group.Children.Count})";

                // A group's detail is the header, the group title, then each child's detail,
                // joined by blank lines.
                group.Detail = setup + "\n" + groupTitle + "\n\n" + string.Join("\n\n",
                    group.Children.Select(node => node.Detail));
            }
            // The Kind check guards both result additions in case the last child is not the Result
            // group.
            var resultGroup = stageNode.Children[^1];
            // Leads with the report; for the active stage without one, the run's detail; for other
            // stages, "Waiting for this stage.". Then come diagnostics and the event details
            // already gathered.
            if (resultGroup.Kind == "Result")
                resultGroup.Detail = setup + "\n"
                    + (result?.Report ?? (run?.StageIndex == index ? run.Detail : "Waiting for this stage."))
                    + "\n\n" + (result?.Diagnostics ?? "") + "\n\n" + resultGroup.Detail;

            if (resultGroup.Kind == "Result")
                resultGroup.Detail += run?.StageIndex == index && run.Outcome is { IsEmpty: false }
                    ? "\n\nOpen items\n" + run.Outcome.Describe()
                    : "";
        }

        // Clamps the active index into the node range and hands it to progress for ExpandCurrent.
        // With StageIndex 5 and three nodes it becomes 2; with no run or no nodes it becomes 0.
        var current = progress.current = Math.Min(run?.StageIndex ?? 0, Math.Max(0, this.stageNodes.Count - 1));
        if (this.stageNodes.Count > 0)
        {
            // Keep the active stage in view while following it, or when nothing is selected.
            if ((this.followStage.IsChecked == true || this.stageTree.SelectedItem is null))
            {
                this.changingStageSelection = true;
                this.stageTree.SelectedItem = this.stageNodes[current];
                this.changingStageSelection = false;
                // Expansion is requested once per change of active stage, not on every refresh.
                if (current != this.autoExpandedStage)
                {
                    this.autoExpandedStage = current;
                    // Background priority runs ExpandCurrent after the dispatcher's
                    // higher-priority work, such as layout of the nodes just added.
                    Dispatcher.UIThread.Post(progress.ExpandCurrent, DispatcherPriority.Background);
                }
            }
        }

        // Stage, group and event nodes all carry a Detail, so any selected node shows in the same
        // pane.
        if (this.stageTree.SelectedItem is StageNode selected)
        {
            this.stageLog.Text = selected.Detail;
            // Putting the caret at the end keeps the newest text in view while following.
            if (this.followStage.IsChecked == true)
                this.stageLog.CaretIndex = this.stageLog.Text.Length;
        }
    }

    private static string FormatActivities(IEnumerable<RunActivity> events)
    {
        // Each event becomes a time-and-kind line followed by its message, with a blank line
        // between events; no events give an empty string.
        return string.Join("\n\n", events.Select(item =>
            $"{item.Time.ToLocalTime():HH:mm:ss} · {item.Kind}\n{item.Message}"));
    }


    /// <summary>
    /// Builds the text for the viewer and the export: a header with the stage's settings, project,
    /// report and diagnostics, followed by the stage's stored log.
    /// </summary>
    private async Task<string> SelectedStageLogAsync()
    {
        var run = SelectedRun();
        // Without a run there is no stored log, so the pane's current text is returned.
        if (run is null)
            return this.stageLog.Text ?? "";

        // Group and event nodes carry their stage index too, so any selected node resolves to its
        // stage. With nothing selected, the active stage is used, capped at the last stage.
        var selectedIndex = this.stageTree.SelectedItem is StageNode node
            ? node.Stage
            : Math.Min(run.StageIndex, run.Stages.Length - 1);
        var stage = run.Stages[selectedIndex];
        // Same rule as the tree: the stored result for completed stages, run.Current for the
        // active one, otherwise null, which leaves the report lines empty.
        var result = selectedIndex < run.Completed.Length
            ? run.Completed[selectedIndex]
            : run.StageIndex == selectedIndex ? run.Current : null;
        var metadata = $"{stage.Name} · {stage.Agent} · {stage.Model} · {stage.Effort}\nProject: {run.Project}\n\n"
                    + $"{result?.Report}\n{result?.Diagnostics}\n\n";
        // The read uses the window's lifetime token, so closing the window cancels it.
        var log = await this.store.ReadStageLogAsync(
            run, selectedIndex, this.windowLifetime.Token);
        return metadata + log;
    }

    private async Task OpenFullStageLogAsync()
    {
        var viewer = MultiLine(500, "");
        // NaN height lets the text box size to the dialog rather than a fixed height.
        viewer.Height = double.NaN;
        viewer.IsReadOnly = true;
        viewer.FontFamily = new FontFamily("monospace");
        // The log is read before the dialog is created, so a slow read delays the dialog instead
        // of showing it empty.
        viewer.Text = await SelectedStageLogAsync();
        var dialog = new Window
        {
            Title = "Stage processing log",
            Width = 1000,
            Height = 680,
            MinWidth = 500,
            MinHeight = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = viewer
        };
        // ShowDialog is modal to this window and completes when the dialog closes.
        await dialog.ShowDialog(this);
    }

    private async Task ExportStageLogAsync()
    {
        var destination = await this.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = "Save stage log",
                SuggestedFileName = "pelnotro-stage.log",
                ShowOverwritePrompt = true
            });
        // A null result means the picker was cancelled; nothing is read or written.
        if (destination is null)
            return;

        // The log is read only once a destination has been chosen.
        var text = await SelectedStageLogAsync();
        await using var local = await destination.OpenWriteAsync();
        // Truncating a seekable stream removes any longer old content from a file being
        // overwritten.
        if (local.CanSeek)
            local.SetLength(0);
        // Declared after the stream, the writer is disposed first, flushing its buffer before the
        // stream closes.
        using var writer = new StreamWriter(local);
        await writer.WriteAsync(text);
    }

    // Ask PELNOTRO to recommend a starter workflow for the task in the chat. The
    // sparkle button reads the chat's task box; editing the task drops any
    // suggestion shown or still on its way.
    private void BuildSuggest()
    {
        ToolTip.SetTip(this.suggestButton, "Ask PELNOTRO which starter workflow fits this task");
        this.suggestButton.Click += async (_, _) => await GuardAsync(SuggestAsync);
        this.task.TextChanged += (_, _) =>
        {
            // Any edit that makes the text differ from suggestedFor cancels and hides the
            // suggestion. The button state is then recomputed on every change.
            if ((this.task.Text ?? "") != this.suggestedFor)
                DropSuggestion();
            RefreshSuggestButton();
        };
    }

    // Ask PELNOTRO flows live on hosted-model access; on a local install the
    // buttons stay out of sight.
    private void RefreshSuggestAccess()
    {
        // Null entitlements count as no access, which hides the button.
        this.suggestButton.IsVisible = this.engine.Cloud.Access().Entitlements?.Has("hostedModel") == true;
        RefreshSuggestButton();
    }

    private void RefreshSuggestButton()
    {
        // Disabled while a request is pending, while the task box is blank or whitespace, or while
        // a session runs.
        this.suggestButton.IsEnabled = this.suggestRequest is null
            && !string.IsNullOrWhiteSpace(this.task.Text)
            && !SessionIsRunning();
    }

    private void DropSuggestion()
    {
        // Cancels any request still in flight, then clears the field so RefreshSuggestButton can
        // enable the button again.
        this.suggestRequest?.Cancel();
        this.suggestRequest = null;
        this.suggestedFor = "";
        this.suggestCard.IsVisible = false;
        this.suggestCard.Child = null;
    }

    // What the suggest button does: drop any suggestion left behind, then
    // offer a guided question when one fits the task, or ask the server.
    private async Task SuggestAsync()
    {
        // Text and chat id are read before any await, so the request stays tied to the wording and
        // chat at the moment of the click.
        var text = this.task.Text ?? "";
        var chat = this.currentSession?.Id;
        // Repeats the button's blank-text and running checks, since PelnotroFlowCard's ask button
        // also calls this.
        if (string.IsNullOrWhiteSpace(text) || SessionIsRunning())
            return;
        // Any earlier card or request is dropped before a new one starts.
        DropSuggestion();
        // When a guided question fits the task, it is asked locally and nothing is sent until the
        // user picks "Let PELNOTRO decide".
        if (SuggestQuestions.For(text, this.currentSession?.Tracker is not null) is { } question)
        {
            // Nothing is sent on this path.
            ShowSuggestion(QuestionCard(question, text, chat));
            return;
        }
        // A first server round excludes no workflows.
        await AskServerAsync(text, chat, []);
    }

    // The guided part: a few plain-language choices, or leave the pick to PELNOTRO.
    private Control QuestionCard(SuggestQuestion question, string text, Guid? chat)
    {
        // Each choice maps straight to a built-in template by id, with no server call; First
        // throws if a choice names an id not in WorkflowTemplates.BuiltIn. The factory ignores its
        // token and returns a completed task.
        var choices = question.Choices.Select(choice => (Control)Button(choice.Label,
            () => PickTeamSuggestionAsync(chat, text, _ => Task.FromResult(new Suggestion(
                WorkflowTemplates.BuiltIn.First(item => item.Id == choice.WorkflowId), "",
                "You chose: " + choice.Label + ".")), [])))
            .ToList();
        // The last button hands the same text and chat to the server path, consent check included.
        choices.Add(Button("Let PELNOTRO decide", () => AskServerAsync(text, chat, [])));
        var wrap = new WrapPanel();
        foreach (var choice in choices)
        {
            // Right and bottom margins space the buttons when the wrap panel breaks them over
            // several lines.
            choice.Margin = new Thickness(0, 0, 8, 6);
            wrap.Children.Add(choice);
        }
        return Stack(6,
            Text(question.Prompt, 14, Accent),
            wrap,
            Row(Button("Close", () => { DropSuggestion(); return Task.CompletedTask; })));
    }

    // Ask the server: once per install, get consent to send the task and the
    // project facts; then read them, ask, and offer the answer.
    private async Task AskServerAsync(string text, Guid? chat, string[] tried)
    {
        // Consent is saved only when Send is chosen; a declined prompt returns without sending and
        // is asked again next time.
        if (this.store.ReadPreference("suggestConsentFacts") != "yes")
        {
            const string details = "To pick a workflow, PELNOTRO sends flow-service.example the task text (up to 8,000 characters), " +
                                   "the linked tracker item's type and title, and a few project facts: language or " +
                                   "framework names, and whether it has tests and a web UI. No files or code are read " +
                                   "into it beyond that, and nothing is stored.";
            if (!await ConfirmAsync("Send this task to flow-service.example?", details, "Send"))
                return;
            this.store.SavePreference("suggestConsentFacts", "yes");
        }
        // The context is read inside the factory, after consent, and tried is passed both as
        // exclusions for the server and on to PickTeamSuggestionAsync.
        await PickTeamSuggestionAsync(chat, text, async token =>
            await ModelSuggest.AskAsync(this.engine.Cloud, text, token,
                context: await SuggestContextAsync(), exclude: tried), tried);
    }

    /// <summary>
    /// What a suggestion may know of the task besides its text: the linked tracker item's tracker,
    /// type and title, and the project's facts. Paths, code and files are never part of it.
    /// </summary>
    private async Task<SuggestContext?> SuggestContextAsync()
    {
        // Only the chat's tracker link and the trimmed project folder go into the scope.
        var scope = new LinkScope { link = this.currentSession?.Tracker, folder = this.project.Text?.Trim() ?? "" };
        // ReadFacts runs on the thread pool, so reading the project folder does not block the UI
        // thread.
        var facts = await Task.Run(scope.ReadFacts);
        // The source is the kind of the first connection IsLinked accepts, or empty when there is
        // no link or no match.
        var source = scope.link is null ? "" : this.engine.Trackers.Connections.FirstOrDefault(scope.IsLinked)?.Kind.ToString() ?? "";
        // A context is returned in every case, with empty strings where there is no link.
        return new SuggestContext(source, scope.link?.Type ?? "", scope.link?.Title ?? "", facts.Stack, facts.HasTests, facts.HasWebUi);
    }

    private void ShowSuggestion(Control content)
    {
        var frame = Frame(content);
        // 14 units of horizontal and 8 of vertical padding.
        frame.Padding = new Thickness(14, 8);
        this.suggestCard.Child = frame;
        this.suggestCard.IsVisible = true;
    }

    /// <summary>
    /// Recommends twice. The first pass, with no model lists, shows which agents the stages use;
    /// model lists are then loaded only for those that are connected, and the second pass uses
    /// them.
    /// </summary>
    private async Task<RecommendedFlow> BuildFlowAsync(WorkflowTemplate template, string text, CancellationToken token)
    {
        var folder = this.project.Text?.Trim() ?? "";
        var check = new LinkCheck { folder = folder, token = token, owner = this };
        // The folder facts are read on the thread pool under the caller's token.
        var facts = await Task.Run(check.ReadFacts, token);
        // All agents are checked at the same time. Signed-in agents and installed ones whose
        // sign-in cannot be probed count as usable, and results without a state are left out.
        var checks = await Task.WhenAll(((Agent[])[Agent.Codex, Agent.Claude, Agent.OpenCode])
            .Select(check.InspectAsync));
        // Null results fail the pattern, so the null-forgiving access only sees agents that were
        // checked.
        var connected = checks.Where(state => state?.State is ConnectionState.SignedIn or ConnectionState.Unverified)
            .Select(state => state!.Agent)
            .ToHashSet();
        var tracker = this.currentSession?.Tracker;
        var flow = FlowRecommender.Recommend(template, text, facts, connected, new Dictionary<Agent, AgentModels>(),
            tracker);
        // Queries only agents that some stage uses and that counted as connected, once each.
        var needed = flow.Stages.Select(stage => stage.Agent).Distinct().Where(connected.Contains).ToArray();
        var modelInfo = await Task.WhenAll(needed.Select(check.LoadModelsAsync));
        // An agent whose model list is null or empty is left out of the dictionary for the second
        // pass.
        var models = needed.Zip(modelInfo).Where(pair => pair.Second?.Models?.Length > 0)
            .ToDictionary(pair => pair.First, pair => pair.Second!);
        return FlowRecommender.Recommend(template, text, facts, connected, models, tracker);
    }

    // Apply PELNOTRO's flow: its stages and token budget replace the chat's. The
    // project stays, unless a Figma flow has a link in the task and no project
    // is set: then a design folder is made for it.
    private async Task ApplyPelnotroFlowAsync(RecommendedFlow flow, string text)
    {
        // While a session runs this does nothing and leaves the card in place.
        if (SessionIsRunning())
            return;
        DropSuggestion();
        // A flow that needs a Figma link and lacks one leaves the stages unchanged and opens the
        // picker instead.
        if (flow.MissingFigmaLink)
        {
            this.notice.Text = $"Pick “{flow.Template.Name}” and paste your Figma link.";
            await ShowTemplatesAsync();
            return;
        }

        this.stages.Clear();
        this.stages.AddRange(flow.Stages);
        // The box counts in millions of tokens: a budget of 2,500,000 shows as 2.5.
        this.tokenBudgetBox.Value = flow.TokenBudget / 1_000_000m;

        var figma = ModelSuggest.FigmaLink(text);
        // A design folder is made only when the template needs Figma, the task holds a link and no
        // project is set; an existing project is kept.
        if (flow.Template.NeedsFigma && figma.Length > 0 && string.IsNullOrWhiteSpace(this.project.Text))
            this.project.Text = EnsureDesignFolder(figma);

        // The session is marked dirty and the stages are refreshed before it is flushed.
        this.sessionDirty = true;
        RefreshStages();
        FlushSession();
        this.notice.Text = $"PELNOTRO's flow “{flow.Template.Name}” is ready. Edit any stage in Stage configuration, then run it.";
    }

    private Control FlowLines(RecommendedFlow flow)
    {
        // Numbered from one, each line has the stage name and the flow's description of that
        // stage.
        var lines = Stack(2, flow.Stages.Select((stage, index) =>
            Text($"{index + 1}. {stage.Name} · {flow.Describe(index)}", 12, Foreground)).ToArray());
        // All notes are joined by spaces into one muted line.
        return Stack(4, lines, Text(string.Join(" ", flow.Notes), 11, Muted));
    }

    // The top card among the workflows: PELNOTRO's flow when one is kept for this
    // chat and wording, else a way to ask for one; nothing when suggestions
    // are not available.
    private Control? PelnotroFlowCard(Window dialog)
    {
        var text = this.task.Text ?? "";
        // A kept flow is offered only for the same chat and exactly the same task wording; any
        // edit falls through to the ask card.
        if (this.pelnotroFlow is { } flow && this.pelnotroFlowChat == this.currentSession?.Id && this.pelnotroFlowTask == text)
        {
            var use = Button("Use PELNOTRO's flow", async () =>
            {
                // The dialog is closed before the stages change, as with the ask button below.
                dialog.Close();
                await ApplyPelnotroFlowAsync(flow, text);
            });
            use.Classes.Add("primary");
            return Frame(Stack(8,
                Text("★ Recommended by PELNOTRO: " + flow.Template.Name, 18, Accent),
                Text("For the task in this chat. Choose it, or any workflow below, or keep your own.", 13),
                FlowLines(flow),
                Row(use)));
        }
        // A hidden suggest button means no hosted-model access, so there is no card.
        if (!this.suggestButton.IsVisible)
            return null;
        if (string.IsNullOrWhiteSpace(text))
            return Frame(Text("★ Describe your task in the chat, then select ✨ Suggest workflow: PELNOTRO recommends a flow with agents, models and effort for it.", 13, Muted));
        var ask = Button("✨ Ask PELNOTRO for a flow", async () =>
        {
            dialog.Close();
            await GuardAsync(SuggestAsync);
        });
        // Copies the suggest button's enabled state once, when the card is built.
        ask.IsEnabled = this.suggestButton.IsEnabled;
        return Frame(Stack(8,
            Text("★ PELNOTRO can recommend a flow for this task", 18, Accent),
            Text("It picks the workflow, the agents and models, effort and a token budget for the task in the chat.", 13),
            Row(ask)));
    }

    // The offer card: the suggested starter and, when there is one, PELNOTRO's
    // flow with its stages, with buttons to use it, try another or keep the
    // current stages.
    private Control SuggestionCard(WorkflowTemplate template, RecommendedFlow? flow, string reason,
        string text, Guid? chat, string[] tried)
    {
        var figma = ModelSuggest.FigmaLink(text);
        var use = Button(flow is null ? "Use this workflow" : "Use starter as is", async () =>
        {
            // A non-empty reason clears the kept flow, so PelnotroFlowCard no longer offers it.
            if (reason.Length > 0)
            {
                this.pelnotroFlow = null;
                this.pelnotroFlowChat = null;
                this.pelnotroFlowTask = "";
            }
            // Checks the flow's template when there is a flow, else the starter's own.
            var missingFigma = flow is not null
                ? flow.Template.NeedsFigma && (figma ?? "").Length == 0
                : template.NeedsFigma && (figma ?? "").Length == 0;
            // Flow cards skip the picker, so they do not close on their own.
            if (flow is not null)
                DropSuggestion();
            stages.Clear();
            // The starter's own stages, also on a card with PELNOTRO's flow, which has its own
            // button. A template still missing its Figma link keeps its stages as they are until
            // the picker below adds the link.
            stages.AddRange(missingFigma ? template.Stages : WorkflowTemplates.Apply(template, figma ?? ""));
            // The picker opens so the link can be pasted; budget, project and session steps are
            // skipped.
            if (missingFigma)
            {
                this.notice.Text = $"Pick “{template.Name}” and paste your Figma link.";
                await ShowTemplatesAsync();
                return;
            }
            if (template.NeedsFigma && (figma ?? "").Length > 0 && string.IsNullOrWhiteSpace(this.project.Text))
                this.project.Text = EnsureDesignFolder(figma!);
            this.sessionDirty = true;
            RefreshStages();
            FlushSession();
            this.notice.Text = "Workflow ready. Edit the stages first: select one and use ✨ Suggest, or change its agent, model, effort and prompt. Then run it.";
        });
        // The scope carries what the Keep mine and Try another handlers need.
        var scope = new RecommendationScope { owner = this, chat = chat, template = template, figma = figma, text = text, tried = tried, flow = flow! };
        var otherFlow = Button("Keep mine", scope.DismissAsync);
        // Another round asks the server again, leaving out every workflow already tried.
        var another = Button("Try another", scope.AskAgainAsync);
        // Enabled while fewer than 11 workflows have been tried: with 10 it can ask once more,
        // with 11 it is disabled.
        another.IsEnabled = tried.Length < 11;
        ToolTip.SetTip(another, "Ask PELNOTRO for a different workflow for this task");
        var children = new List<Control>
        {
            Text(flow is null ? "Suggested: " + template.Name : "PELNOTRO's flow: " + template.Name, 14, Accent)
        };
        if (reason.Length > 0)
            children.Add(Text(reason, 12, Muted));
        // Without a flow, the starter button is the primary action; with one, Use PELNOTRO's flow
        // is primary and the starter button sits beside it.
        if (flow is null)
        {
            use.Classes.Add("primary");
            children.Add(Text("Using it replaces this chat's stages.", 11, Muted));
            children.Add(Row(use, another, otherFlow));
        }
        else
        {
            // Repeats ApplyPelnotroFlowAsync's stage, budget and design-folder steps, and also
            // clears the kept flow when a reason was shown.
            var useFlow = Button("Use PELNOTRO's flow", async () =>
            {
                if (reason.Length > 0)
                {
                    this.pelnotroFlow = null;
                    this.pelnotroFlowChat = null;
                    this.pelnotroFlowTask = "";
                }
                // A flow template needing Figma with no link in the task opens the picker and
                // leaves the stages unchanged.
                if ((figma ?? "").Length == 0 && flow.Template.NeedsFigma)
                {
                    this.notice.Text = $"Pick “{flow.Template.Name}” and paste your Figma link.";
                    await ShowTemplatesAsync();
                    return;
                }
                stages.Clear();
                stages.AddRange(flow.Stages);
                // Budget in millions, as in ApplyPelnotroFlowAsync: 2,500,000 tokens shows as 2.5.
                this.tokenBudgetBox.Value = flow.TokenBudget / 1_000_000m;
                if (flow.Template.NeedsFigma && (figma ?? "").Length > 0 && string.IsNullOrWhiteSpace(this.project.Text))
                    this.project.Text = EnsureDesignFolder(figma!);
                this.sessionDirty = true;
                RefreshStages();
                FlushSession();
                this.notice.Text = $"PELNOTRO's flow “{flow.Template.Name}” is ready. Edit any stage in Stage configuration, then run it.";
            });
            useFlow.Classes.Add("primary");
            children.Add(FlowLines(flow));
            children.Add(Text("Any choice replaces this chat's stages. Keep mine leaves them as they are.", 11, Muted));
            children.Add(Row(useFlow, use, another, otherFlow));
        }
        // Stacked with spacing 4: the title, an optional reason, then the note and buttons, or the
        // flow lines, the note and buttons.
        return Stack(4, children.ToArray());
    }
}
