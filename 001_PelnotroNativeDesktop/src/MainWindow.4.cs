/*
 * Builds part of the main window: gradient and card helpers, sidebar rows, the constructor, and
 * the Workflow and Runs pages. The constructor creates every control held in a field, then the
 * store-backed account, approval and workflow-engine objects, and only then reads settings and
 * runs from the store. If any of those startup steps throws, it disposes the store and rethrows.
 * BuildWorkflow and BuildRuns do not create most of their controls. They lay out controls the
 * constructor already made and attach handlers to them, so each call subscribes those handlers
 * again.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Platform.Storage;
using Avalonia.Media.TextFormatting;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Relative points run from the top edge to the bottom edge, so the gradient scales with the
    /// element it fills, going from top at offset 0 to bottom at offset 1.
    /// </summary>
    private static IBrush GoldFill(Color top, Color bottom) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(top, 0), new GradientStop(bottom, 1) },
    };

    /// <summary>
    /// The shared Button helper wires the click action, and its content is then replaced with an
    /// icon and caption stack; the icon is always the "plus" glyph whatever the caption says.
    /// </summary>
    private Button SidebarRow(string caption, Func<Task> action)
    {
        Button button = Button(caption, action);
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                LineIcon(UiIcons["plus"], Muted, 14),
                new TextBlock { Text = caption, FontSize = 13, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // Stretching the button and left-aligning its content makes rows fill the sidebar width
        // with their icons in one column.
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(12, 9);
        return button;
    }

    // The card container (mockup `.card`): gradient fill + 1px #24364A border +
    // 12 px corners.
    private static Border Frame(Control child) => new()
    {
        BorderBrush = Brush.Parse("#24364A"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16),
        Child = child,
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#121D28"), 0),   // card
                new GradientStop(Color.Parse("#0E1721"), 1),   // panel
            },
        },
    };

    /// <summary>
    /// The field initializers run first so the settings and session setup below finds every control
    /// already created.
    /// </summary>
    internal MainWindow(RunStore store)
    {
        gateAccount = new ContentControl();
        gateMessage = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Muted,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
        };
        gateTitle = new TextBlock
        {
            FontSize = 26,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        // MinValue is earlier than any real timestamp, so comparing it with a recent time always
        // finds it older; preflightAt and lastConnectionCheck start the same way.
        lastRenewal = DateTimeOffset.MinValue;
        accountLabel = new TextBlock
        {
            FontSize = 11,
            Foreground = Muted,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sessions = new();
        sessionTree = new TreeView();
        pageHost = new ContentControl();
        inspectorHost = new ContentControl();
        messages = new StackPanel { Spacing = 14 };
        messageScroll = new ScrollViewer();
        chatTitle = new TextBox { MaxLength = 120 };
        globalStatus = Text("Ready", 12, Accent);
        pageName = Text("Chat", 15);
        workflowNotice = Text("", 12, Accent);
        sessionActivity = Text("Local workspace", 12, Muted);
        stopChatButton = new Button { Content = "Stop", IsEnabled = false };
        flow = new WrapPanel();
        processPanel = new ContentControl();
        lastInspectorWidth = 310;
        processTitle = Text("", 15, Accent);
        processInfo = Text("", 11, Muted);
        processAction = Text("", 12, Muted);
        processElapsed = Text("", 11, Muted);
        processStats = Text("", 11, Muted);
        processPulse = new ProgressBar { Height = 3, IsIndeterminate = true };
        processEvents = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 180,
            FontFamily = new FontFamily("monospace"),
            FontSize = 11,
        };
        // A DispatcherTimer does not tick until it is started, so creating this one-second timer
        // here schedules nothing yet; the same holds for the 700 ms draftTimer.
        processTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        world = new StackPanel { Spacing = 12 };
        worldScroll = new ScrollViewer();
        navigation = new();
        activities = new();
        draftTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        activePage = "Chat";
        windowLifetime = new CancellationTokenSource();
        stages = new();
        project = new TextBox { PlaceholderText = "Choose a local project folder" };
        task = MultiLine(110, "Describe the change and how to verify it…");
        guidance = MultiLine(60, "Optional guidance for a stage retry");
        notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Accent };
        stageList = new ListBox { Background = Brushes.Transparent, Padding = new Thickness(0) };
        stageEditor = new ContentControl();
        history = new ListBox { Width = 265, HorizontalAlignment = HorizontalAlignment.Stretch };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Accent };
        report = MultiLine(320, "");
        runButton = new Button { Content = "Run workflow" };
        retryButton = new Button { Content = "Retry stage", IsEnabled = false };
        // The value is in millions of reported input tokens, so the default of 6 stops automatic
        // work after 6,000,000 tokens; the range is whole numbers from 0 to 200, and 0 means no
        // limit.
        tokenBudgetBox = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 200,
            Increment = 1,
            FormatString = "0",
            Value = 6,
            Width = 110,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        reviewFilesButton = new Button { Content = "Review files", IsEnabled = false };
        continueReviewButton = new Button { Content = "Continue to review", IsVisible = false };
        activeRuns = new();
        connectionNotice = new TextBlock { Foreground = Accent, TextWrapping = TextWrapping.Wrap };
        pelnotroAccountCard = new ContentControl();
        trackerList = new ContentControl();
        trackerBar = new WrapPanel { Orientation = Orientation.Horizontal, IsVisible = false };
        acceptLimitsButton = new Button { Content = "Accept limitations & continue", IsVisible = false };
        logRows = new StackPanel { Spacing = 6 };
        logScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        logNote = new TextBox
        {
            PlaceholderText = "Write a note every stage will see — a decision, a constraint, a correction…",
            AcceptsReturn = false,
            MaxLength = 1000,
            MinHeight = 34,
        };
        addNoteButton = new Button { Content = "Add note", IsEnabled = false };
        logHint = new TextBlock { FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        logKey = "";
        permissionRows = new StackPanel { Spacing = 8 };
        previewFiles = new ListBox();
        previewImage = new Image { Stretch = Stretch.Uniform, MaxHeight = 650 };
        previewResults = new StackPanel { Spacing = 8 };
        previewCaption = Text("Screenshots appear here when browser checks capture evidence.", 12, Muted);
        previewImages = Array.Empty<PreviewImage>();
        previewSignature = "";
        projectItems = new();
        // Keys that differ only in letter case, such as "App" and "app", share one entry on
        // Windows and are separate entries on other systems.
        projectNodes = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        chatNodes = new();
        forceChatSelection = true;
        workspaceBadge = Text("Project folder", 10, Muted);
        runView = new StackPanel { Spacing = 12 };
        preflight = new();
        statusPill = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 6),
            BorderThickness = new Thickness(1),
        };
        crumbProject = Text("", 14, Muted);
        preflightAt = DateTimeOffset.MinValue;
        navIcons = new();
        versionLabel = new TextBlock { FontSize = 11, Foreground = Muted };
        connectionChecks = new();
        lastConnectionCheck = DateTimeOffset.MinValue;
        signInEmail = "";
        signInName = "";
        stageTree = new TreeView();
        stageNodes = new();
        stageLog = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("monospace"),
            FontSize = 12,
        };
        followStage = new CheckBox { Content = "Follow stage", IsChecked = true };
        eventNodes = new();
        // -1 is not a valid list index, so at startup no stage counts as auto-expanded.
        autoExpandedStage = -1;
        suggestButton = new Button { Content = "✨ Suggest workflow", IsVisible = false, IsEnabled = false };
        suggestCard = new Border { IsVisible = false };
        suggestedFor = "";
        pelnotroFlowTask = "";
        // The ten-minute timeout is far above HttpClient's 100-second default; this one client
        // instance serves the window's update requests.
        updateHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        updateFeedBox = new TextBox { PlaceholderText = "https://your-site.example/downloads", MaxLength = 400 };
        updateStatus = new TextBlock { FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap };

        // The store is assigned only after every control exists; accounts and approvalGrants are
        // built over the same store instance.
        this.store = store;
        accounts = new AccountProfiles(store);
        approvalGrants = new ApprovalGrants(store);
        // The AccessGate lambda reads the engine field each time it is invoked, not when it is
        // created, so it only works once this assignment has completed.
        engine = new WorkflowEngine(store, new ProcessRunner
        {
            RequestUserAsync = RequestAgentInputAsync,
        })
        {
            AccessGate = () => engine.Cloud.Access(),
        };
        try
        {
            var settings = store.ReadSettings();
            // Each stored run passes through RecoverInterrupted, and ToList fixes the results, so
            // the window starts from a list it can change.
            runs = store.ReadRuns().Select(store.RecoverInterrupted).ToList();
            InitializeSessions(settings);
            InitializeWindow();
            StartAccessChecks();
        }
        catch
        {
            // The store is disposed before the exception leaves the constructor; the bare throw
            // rethrows the original exception with its stack trace.
            store.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the Workflow page: a stage rail with its actions and token budget, the stage editor
    /// beside or below it, a collapsed tracker section, and a Save footer pinned to the bottom.
    /// </summary>
    Control BuildWorkflow()
    {
        stageList.Classes.Add("pipeline");
        // Selecting a stage in the list opens its editor.
        stageList.SelectionChanged += (_, _) => ShowStageEditor();
        Button add = IconButton("Add stage", "add", AddStageAsync, primary: false);
        // MoveStage gets -1 to move the selected stage up one place and +1 to move it down one
        // place.
        stageActions = Row(
            add,
            ToolButton("M4 20h4L19 9l-4-4L4 16zM13.5 6.5l4 4", "Rename stage", RenameStageAsync),
            ToolButton(UiIcons["up"], "Move stage up", () => MoveStage(-1)),
            ToolButton(UiIcons["down"], "Move stage down", () => MoveStage(1)),
            ToolButton(UiIcons["remove"], "Remove stage", RemoveAsync));
        Button saveWorkflow = IconButton("Save workflow", "save", SaveWorkflowAsync, primary: true);

        // This width overrides the 110 set in the constructor.
        tokenBudgetBox.Width = 120;
        ToolTip.SetTip(tokenBudgetBox, "Automatic work stops after this many million reported input tokens. 0 means no limit.");

        var nameArea = Stack(2,
            Text("Workflow", 20),
            Text("Stages run top to bottom.", 12, Muted));

        var railContent = Stack(8,
            stageList, stageActions,
            Button("Starter workflows…", ShowTemplatesAsync));
        // The rail and the stage editor both sit in split, and InstallAdaptiveWideLayout places
        // them according to width.
        rail = railContent;
        var tokenBudgetSetting = Stack(4, Text("Token budget (millions, 0 = no limit)", 11, Muted), tokenBudgetBox);
        railContent.Children.Add(tokenBudgetSetting);

        // Top border only — the mockup's `.workflow-footer`.
        var workflowFooter = new Border
        {
            Padding = new Thickness(8, 10),
            BorderBrush = Brush.Parse("#283A52"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = Stack(6, saveWorkflow, workflowNotice),
        };

        // The grid defines two Auto rows and no columns; InstallAdaptiveWideLayout decides where
        // the rail and editor go as the width changes.
        split = new Grid
        {
            ColumnSpacing = 18,
            RowSpacing = 14,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        split.Children.Add(rail);
        split.Children.Add(stageEditor);
        // SizeChanged lays them out at the real width.
        InstallAdaptiveWideLayout(split, stageEditor);

        // The tracker expander starts collapsed, but BuildTrackers runs now, so its content is
        // built together with the page.
        var editor = Stack(14, nameArea, split, new Expander
        {
            Header = Text("Connect work trackers (Jira, Trello, GitHub, GitLab)", 13),
            Content = BuildTrackers(),
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });
        editor.Margin = new Thickness(8, 10, 16, 16);
        // Bottom-anchored Save row (DockPanel.Dock).
        var dock = new DockPanel();
        // The footer is docked and added before the ScrollViewer, so it claims the bottom edge.
        // The ScrollViewer, as the last child, fills the space that remains.
        DockPanel.SetDock(workflowFooter, Dock.Bottom);
        dock.Children.Add(workflowFooter);
        dock.Children.Add(new ScrollViewer { Content = editor });
        return dock;
    }

    /// <summary>
    /// Builds the Runs page: the history list on the left, the read-only report on the right, and
    /// the click handlers for the run-control buttons.
    /// </summary>
    Control BuildRuns()
    {
        history.SelectionChanged += (_, _) =>
        {
            // While updatingHistory is set, selection changes come from code refreshing the list,
            // so they must not change selectedRunId or redraw the run.
            if (updatingHistory)
                return;
            var visible = SessionRuns();
            // The list index matches the position in SessionRuns(). With two visible runs, index 1
            // selects the second run's Id, while index 2 or -1 gives null.
            selectedRunId = history.SelectedIndex >= 0 && history.SelectedIndex < visible.Length
                ? visible[history.SelectedIndex].Id
                : null;
            ShowRun();
        };
        report.IsReadOnly = true;
        // NaN means automatic height, so the report stretches with the dock panel instead of
        // keeping a fixed height.
        report.Height = double.NaN;
        report.VerticalAlignment = VerticalAlignment.Stretch;
        report.FontFamily = new FontFamily("monospace");
        // Each handler awaits its action through GuardAsync rather than calling it directly.
        retryButton.Click += async (_, _) => await GuardAsync(RetryAsync);
        // A change while loadingSession is set comes from loading a session, not from an edit, so
        // only edits outside loading mark the session dirty.
        tokenBudgetBox.ValueChanged += (_, _) => { if (!loadingSession) sessionDirty = true; };
        // An update check runs once each time the Opened event fires.
        Opened += async (_, _) => await CheckUpdatesAsync(true);
        reviewFilesButton.Click += async (_, _) => await GuardAsync(ReviewFilesAsync);
        continueReviewButton.Click += async (_, _) => await GuardAsync(ContinueReviewAsync);
        acceptLimitsButton.Click += async (_, _) => await GuardAsync(AcceptLimitationsAsync);

        var reportPanel = new DockPanel();
        var runHistoryTitle = Text("Run history", 20, Accent);
        // The title is docked at the top; the report is the last child, so it fills the rest of
        // the panel.
        DockPanel.SetDock(runHistoryTitle, Dock.Top);
        reportPanel.Children.Add(runHistoryTitle);
        report.Margin = new Thickness(0, 12, 0, 0);
        reportPanel.Children.Add(report);

        // The Auto column takes the history list's width of 265, and the star column gives the
        // report all the remaining width.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 16,
            Margin = new Thickness(8, 10, 8, 16),
        };
        content.Children.Add(history);
        Grid.SetColumn(reportPanel, 1);
        content.Children.Add(reportPanel);
        return content;
    }
}
