using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Pelnotro.Native;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    readonly ContentControl gateAccount;
    readonly TextBlock gateMessage;
    Control? appShell;
    Control? gateView;
    DispatcherTimer accessTimer;
    readonly TextBlock gateTitle;
    Button gateCheck;
    DateTimeOffset lastRenewal;
    readonly TextBlock accountLabel;
    const int DiffLineLimit = 800;
    readonly List<ChatSession> sessions;
    ChatSession? currentSession;
    bool sessionDirty;
    bool loadingSession;
    bool updatingSessions;
    readonly TreeView sessionTree;
    readonly ContentControl pageHost;
    readonly ContentControl inspectorHost;
    readonly StackPanel messages;
    readonly ScrollViewer messageScroll;
    readonly TextBox chatTitle;
    readonly TextBlock globalStatus;
    readonly TextBlock pageName;
    readonly TextBlock workflowNotice;
    readonly TextBlock sessionActivity;
    readonly Button stopChatButton;
    readonly WrapPanel flow;
    readonly ContentControl processPanel;
    GridSplitter inspectorSplitter;
    Grid shellGrid;
    Control allowanceCard;
    Control projectActionsBar;
    double lastInspectorWidth;
    readonly TextBlock processTitle;
    readonly TextBlock processInfo;
    readonly TextBlock processAction;
    readonly TextBlock processElapsed;
    readonly TextBlock processStats;
    readonly ProgressBar processPulse;
    readonly TextBox processEvents;
    readonly DispatcherTimer processTimer;
    readonly StackPanel world;
    readonly ScrollViewer worldScroll;
    readonly Dictionary<string, Button> navigation;
    readonly Dictionary<Guid, string> activities;
    readonly DispatcherTimer draftTimer;
    Control chatContent;
    Button sidebarToggle;
    Control sidebarPanel;
    GridSplitter sidebarSplit;
    ScrollViewer runScroll;
    StackPanel recoveryPanel;
    Control workflowContent;
    Control runHistoryContent;
    Control connectionContent;
    Grid chatGrid;
    string activePage;
    readonly CancellationTokenSource windowLifetime;
    readonly RunStore store;
    readonly AccountProfiles accounts;
    readonly ApprovalGrants approvalGrants;
    readonly WorkflowEngine engine;
    readonly List<Stage> stages;
    readonly List<WorkflowRun> runs;
    readonly TextBox project;
    readonly TextBox task;
    readonly TextBox guidance;
    readonly TextBlock notice;
    readonly ListBox stageList;
    Control stageActions;
    readonly ContentControl stageEditor;
    readonly ListBox history;
    readonly TextBlock status;
    readonly TextBox report;
    readonly Button runButton;
    readonly Button retryButton;
    readonly NumericUpDown tokenBudgetBox;
    readonly Button reviewFilesButton;
    readonly Button continueReviewButton;
    readonly Dictionary<Guid, CancellationTokenSource> activeRuns;
    bool updatingHistory;
    Guid? selectedRunId;
    bool closingAfterStop;
    readonly TextBlock connectionNotice;
    CancellationTokenSource? stageCatalogRequest;
    readonly ContentControl pelnotroAccountCard;
    readonly ContentControl trackerList;
    readonly WrapPanel trackerBar;
    CancellationTokenSource? pelnotroSignIn;
    readonly Button acceptLimitsButton;
    readonly StackPanel logRows;
    readonly ScrollViewer logScroll;
    readonly TextBox logNote;
    readonly Button addNoteButton;
    readonly TextBlock logHint;
    string? logKey;
    readonly StackPanel permissionRows;
    readonly ListBox previewFiles;
    readonly Image previewImage;
    readonly StackPanel previewResults;
    readonly TextBlock previewCaption;
    Avalonia.Media.Imaging.Bitmap? previewBitmap;
    PreviewImage[] previewImages;
    Guid? previewRunId;
    string? previewSignature;
    readonly ObservableCollection<TreeViewItem> projectItems;
    readonly Dictionary<string, (TreeViewItem, ObservableCollection<TreeViewItem>, TextBlock)> projectNodes;
    readonly Dictionary<Guid, (string, TreeViewItem, TextBlock, TextBlock)> chatNodes;
    string? selectedProjectRoot;
    bool forceChatSelection;
    readonly TextBlock workspaceBadge;
    TabControl workspaceTabs;
    readonly StackPanel runView;
    readonly Dictionary<Agent, (string, string, string)> preflight;
    readonly Border statusPill;
    readonly TextBlock crumbProject;
    Border attentionCard;
    WrapPanel metaRow;
    Expander detailsExpander;
    bool preflightBusy;
    DateTimeOffset preflightAt;
    readonly Dictionary<string, Avalonia.Controls.Shapes.Path> navIcons;
    readonly TextBlock versionLabel;
    List<Func<Task>> connectionChecks;
    bool checkingConnections;
    DateTimeOffset lastConnectionCheck;
    bool registerMode;
    string signInEmail;
    string signInName;
    readonly TreeView stageTree;
    readonly ObservableCollection<StageNode> stageNodes;
    readonly TextBox stageLog;
    readonly CheckBox followStage;
    readonly Dictionary<RunActivity, StageNode> eventNodes;
    Guid? detailRun;
    int autoExpandedStage;
    bool changingStageSelection;
    readonly Button suggestButton;
    readonly Border suggestCard;
    CancellationTokenSource? suggestRequest;
    string? suggestedFor;
    RecommendedFlow? pelnotroFlow;
    Guid? pelnotroFlowChat;
    string? pelnotroFlowTask;
    readonly HttpClient updateHttp;
    readonly TextBox updateFeedBox;
    readonly TextBlock updateStatus;
    Button updateDownloadButton;
    Button updateFolderButton;
    UpdateInfo? pendingUpdate;
    string? updateFolder;

    async Task SignOutAsync()
    {
        PelnotroAccount? account = engine.Cloud.Account;
        if (account is null)
            return;
        Window dialog = new()
        {
            Title = "Sign out of PELNOTRO",
            Width = 560,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        int trackerCount = engine.Trackers.Connections.Length;
        CheckBox forget = new()
        {
            Content = $"Also remove the {trackerCount} tracker connection(s) and their tokens",
            IsVisible = trackerCount > 0
        };
        Button signOut = new() { Content = "Sign out" };
        signOut.Classes.Add("primary");
        signOut.Click += (_, _) => dialog.Close(true);
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close(false);
        StackPanel content = Stack(12,
            Text("Sign out " + account.Email + "?", 16, Accent),
            Text("This computer is removed from the account, and you can sign in with another one. Chats, projects, agent sign-ins and tracker connections are stored on this computer, so whoever signs in next sees them."
                + (activeRuns.Count > 0 ? " Runs already started keep going." : ""), 13, Muted),
            forget,
            Row(cancel, signOut));
        content.Margin = new Thickness(18);
        dialog.Content = content;
        if (!await dialog.ShowDialog<bool>(this))
            return;
        await CompleteSignOutAsync(forget.IsChecked ?? false);
    }

    async Task CompleteSignOutAsync(bool removeTrackers)
    {
        // The open session is flushed before sign-out, so unsaved chat edits are written while the
        // store is still in its signed-in state.
        FlushSession();
        await engine.Cloud.SignOutAsync(windowLifetime.Token);
        if (removeTrackers)
        {
            foreach (TrackerConnection connection in engine.Trackers.Connections)
                engine.Trackers.Remove(connection.Id);
            // Stages may still point at tracker connections that were just removed. Clearing both
            // the connection and the write flag keeps the stage editor from offering a deleted
            // connection.
            for (int index = 0; index < stages.Count; index++)
                stages[index] = stages[index] with { TrackerConnection = null, TrackerWrites = false };
            // Sessions are reloaded from the store after the trackers are removed. The current
            // session is swapped for its reloaded copy, and the in-memory object is kept if the
            // store no longer has it.
            if (currentSession is not null)
                currentSession = store.ReadSessions().FirstOrDefault(item => item.Id == currentSession.Id) ?? currentSession;
            sessions.Clear();
            sessions.AddRange(store.ReadSessions());
            RenderTrackers();
            RefreshTrackerBar();
            ShowStageEditor();
        }
        // The sign-in fields are reset so the next account does not start prefilled with the
        // previous user's email or name.
        signInEmail = "";
        signInName = "";
        registerMode = false;
        RenderPelnotroAccount("Signed out. Sign in with any account.");
    }

    void ApplyAccess()
    {
        // Access is not applied until the main shell exists, because the window content is
        // switched between the shell and the gate.
        if (appShell is null)
            return;
        AppAccess access = engine.Cloud.Access();
        accountLabel.Text = engine.Cloud.Account?.Email ?? "";
        ToolTip.SetTip(accountLabel, accountLabel.Text);
        RefreshSuggestAccess();
        versionLabel.Text = access.Allowed
            ? "PELNOTRO " + CurrentVersion + " · " + PelnotroCloud.PlanName(access.Plan)
            : "PELNOTRO " + CurrentVersion;
        if (access.Allowed)
        {
            // Content is only reassigned when it differs. The timer calls this every minute, and
            // reassigning the same content would rebuild the visual tree.
            if (Content != appShell)
                Content = appShell;
            return;
        }
        // The gate text is built here for the locked states. For a signed-out state it is replaced
        // a few lines below.
        gateMessage.Text = access.Message + (activeRuns.Count > 0
            ? $" {activeRuns.Count} run(s) already started keep going in the background."
            : "");
        // The gate is built lazily and reused. BuildGate also assigns gateCheck, so the line that
        // sets gateCheck visibility must run after this.
        if (gateView is null)
            gateView = BuildGate();
        bool signedOut = access.State == AccessState.SignedOut;
        gateTitle.Text = signedOut ? "Welcome to PELNOTRO Agents Hub" : "PELNOTRO is locked on this computer";
        gateMessage.Text = signedOut
            ? "Sign in or create a free account to continue. No password needed." + (activeRuns.Count > 0
                ? $" {activeRuns.Count} run(s) already started keep going in the background."
                : "")
            : gateMessage.Text;
        // A signed-out user has no licence to re-check, so "Check again" is hidden and sign-in is
        // done through the account card.
        gateCheck.IsVisible = !signedOut;
        if (Content != gateView)
            Content = gateView;
    }

    Control BuildGate()
    {
        Border badge = new()
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(16),
            Background = Brush.Parse("#141F2A"),
            BorderBrush = Brush.Parse("#33475A"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = LineIcon(UiIcons["lock"], Accent, 30)
        };
        badge.Child!.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Child.VerticalAlignment = VerticalAlignment.Center;
        gateCheck = IconButton("Check again", "refresh", () => RenewLicenseAsync(false), false);
        gateCheck.HorizontalAlignment = HorizontalAlignment.Center;
        TextBlock note = Text("Every plan works, Free included. Your plan's limits apply on this computer. After signing in, PELNOTRO keeps working offline until its licence needs renewing (about two weeks).", 12, Muted);
        note.TextAlignment = TextAlignment.Center;
        Border card = Frame(Stack(12, badge, gateTitle, gateMessage, gateAccount, gateCheck, note));
        card.MaxWidth = 560;
        card.Padding = new Thickness(28);
        ScrollViewer view = new() { Background = Brush.Parse("#080D12") };
        view.Content = new Border
        {
            Padding = new Thickness(16, 48),
            VerticalAlignment = VerticalAlignment.Center,
            Child = card
        };
        return view;
    }

    /// <summary>
    /// When silent is true, a successful renewal shows no message. An error is also hidden while
    /// access is still allowed, so the background checks only speak up once the app is actually
    /// locked.
    /// </summary>
    async Task RenewLicenseAsync(bool silent)
    {
        if (!engine.Cloud.SignedIn)
        {
            ApplyAccess();
            return;
        }
        try
        {
            await engine.Cloud.RefreshAsync(windowLifetime.Token);
            // lastRenewal is only updated after a successful refresh. A failed renewal is
            // therefore retried on the next timer tick instead of six hours later.
            lastRenewal = DateTimeOffset.UtcNow;
            RenderPelnotroAccount(silent ? "" : "Licence renewed.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException error)
        {
            RenderPelnotroAccount(silent && engine.Cloud.Access().Allowed ? "" : error.Message);
        }
    }

    void StartAccessChecks()
    {
        // On open, the stored access state is shown at once, before the network renewal, so the
        // user is not left waiting on a blank window.
        Opened += async (_, _) =>
        {
            ApplyAccess();
            await RenewLicenseAsync(true);
        };
        accessTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // The timer ticks every minute but only contacts the server once more than six hours have
        // passed since the last success. The other ticks just re-check the local access state, for
        // example so that an expired licence locks the app without a restart.
        accessTimer.Tick += async (_, _) =>
        {
            if (DateTimeOffset.UtcNow - lastRenewal > TimeSpan.FromHours(6))
                await RenewLicenseAsync(true);
            else
                ApplyAccess();
        };
        accessTimer.Start();
        // The timer is stopped on close so its ticks do not fire against a closed window.
        Closed += (_, _) => accessTimer.Stop();
    }

    async Task<object> RequestAgentInputAsync(AgentRequest request, CancellationToken token)
    {
        // Agent requests can arrive from background run threads, so the dialog is marshalled onto
        // the UI thread. The task returned by ShowAgentRequestAsync is awaited through
        // InvokeAsync.
        return await Dispatcher.UIThread.InvokeAsync(() => ShowAgentRequestAsync(request, token));
    }

    /// <summary>
    /// Any kind other than "added" or "deleted", such as a modification or rename, gets the amber
    /// brush.
    /// </summary>
    static IBrush ChangeBrush(string kind) => kind switch
    {
        "added" => Green,
        "deleted" => Red,
        _ => Amber
    };

    Control BuildChanges()
    {
        RunRecord? run = SelectedRun();
        FileChange[] changes = [];

        TextBox filter = new() { PlaceholderText = "Filter files…" };
        filter.MinHeight = 34;

        StackPanel list = new() { Spacing = 2 };
        StackPanel diffHost = new() { Spacing = 0 };
        TextBlock diffTitle = Text("Select a file to see its diff", 13, Muted);
        TextBlock summary = Text(run is null ? "Choose a chat with recorded changes." : "Loading changes…", 13, Muted);
        Panel totals = Row();

        async Task RefreshAsync()
        {
            RunRecord? record = SelectedRun();
            if (record is null)
            {
                changes = [];
                RenderChanges();
                return;
            }
            // The git scan runs on a pool thread so the window stays responsive. The code after
            // the await resumes on the UI thread, where the controls are touched.
            IReadOnlyList<FileChange> loaded = await Task.Run(() => GitChanges.ForWorkspace(record.RunFolder));
            // The user may pick another chat while the git scan runs off the UI thread. A result
            // for a run that is no longer selected is dropped, so an older scan never overwrites
            // the newer chat's list.
            if (record.Id != selectedRunId)
                return;
            changes = loaded.ToArray();
            RenderChanges();
        }

        void RenderChanges()
        {
            list.Children.Clear();
            diffHost.Children.Clear();
            string query = filter.Text ?? "";
            // The filter only narrows the file list. The summary and the +/- totals below are
            // always computed over all changes, not just the files shown.
            FileChange[] shown = changes.Where(change => query.Length == 0
                || change.Path.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            totals.Children.Clear();
            // The empty case is checked on all changes, not on the filtered set. A filter that
            // matches nothing falls through and shows its own message instead.
            if (changes.Length == 0)
            {
                summary.Text = run is null
                    ? "Select a chat with recorded changes."
                    : "No recorded file changes for this chat yet.";
                diffTitle.Text = "No diff";
                list.Children.Add(Text(
                    run is null
                        ? "Changes appear here as soon as agents write into a chat's run folder, including chats reopened after a restart."
                        : "Nothing has been written into this chat's run folder yet.",
                    13, Muted));
                return;
            }
            // For example, files with 3/1 and 10/0 lines added/deleted give totals of "+13" and
            // "-1".
            int added = changes.Sum(c => c.Added), deleted = changes.Sum(c => c.Deleted);
            summary.Text = $"{changes.Length} file(s) changed";
            totals.Children.Add(new Border
            {
                Padding = new Thickness(10, 4),
                CornerRadius = new CornerRadius(10),
                Background = AddedBack,
                Child = Text($"+{added}", 13, Green)
            });
            totals.Children.Add(new Border
            {
                Padding = new Thickness(10, 4),
                CornerRadius = new CornerRadius(10),
                Background = RemovedBack,
                Child = Text($"-{deleted}", 13, Red)
            });
            foreach (FileChange change in shown)
            {
                // The diff is started fire-and-forget. Its task is discarded on purpose, so the
                // click handler returns at once.
                list.Children.Add(FileRow(change, () => _ = ShowDiffAsync(change)));
            }
            if (shown.Length == 0)
                list.Children.Add(Text("No file matches the filter.", 13, Muted));
        }

        filter.TextChanged += (_, _) => RenderChanges();
        StackPanel sidebar = Stack(10,
            Text("DIFF VIEWER", 11, Accent),
            Text("Code changes.", 29),
            summary,
            totals,
            Row(Button("↻ Refresh changes", RefreshAsync),
                Button("Open file review", ReviewFilesAsync)));
        sidebar.Margin = new Thickness(0, 0, 0, 14);

        Grid fileFrame = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8
        };
        fileFrame.Children.Add(filter);
        ScrollViewer scroll = new() { Content = list };
        Grid.SetRow(scroll, 1);
        fileFrame.Children.Add(scroll);

        Grid diffFrame = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8
        };
        diffTitle.FontFamily = new FontFamily("monospace");
        diffFrame.Children.Add(diffTitle);
        ScrollViewer diffScroll = new() { Content = diffHost, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetRow(diffScroll, 1);
        diffFrame.Children.Add(diffScroll);

        Grid views = new()
        {
            ColumnDefinitions = new ColumnDefinitions("340,*"),
            ColumnSpacing = 14
        };
        views.Children.Add(Frame(fileFrame));
        Border diffPane = Frame(diffFrame);
        diffPane.Padding = new Thickness(12, 10);
        Grid.SetColumn(diffPane, 1);
        views.Children.Add(diffPane);

        DockPanel root = new();
        DockPanel.SetDock(sidebar, Dock.Top);
        root.Children.Add(sidebar);
        root.Children.Add(views);

        // The first load starts immediately and is not awaited. The view is returned at once
        // showing "Loading changes…" until RefreshAsync finishes.
        GuardAsync(RefreshAsync);
        return root;
    }

    /// <summary>
    /// Hunk header lines, where Kind is '@', get no line numbers and no sign, only the blue text on
    /// the hunk background. Context lines use a blank sign and a transparent background.
    /// </summary>
    static Control DiffRow(DiffLine line)
    {
        IBrush background = line.Kind switch
        {
            '+' => AddedBack,
            '-' => RemovedBack,
            '@' => HunkBack,
            _ => Brushes.Transparent
        };
        string sign = line.Kind switch
        {
            '+' => "+",
            '-' => "−",
            _ => " "
        };
        IBrush foreground = line.Kind switch
        {
            '+' => Green,
            '-' => Red,
            '@' => Blue,
            _ => Brushes.White
        };

        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("46,46,18,*") };
        TextBlock NumberText(int value, int column)
        {
            TextBlock id = new()
            {
                Text = value > 0 ? value.ToString() : "",
                Foreground = Gutter,
                FontFamily = new FontFamily("monospace"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(id, column);
            return id;
        }
        if (line.Kind != '@')
        {
            row.Children.Add(NumberText(line.OldNumber, 0));
            row.Children.Add(NumberText(line.NewNumber, 1));
        }
        TextBlock mark = new()
        {
            Text = line.Kind == '@' ? "" : sign,
            Foreground = foreground,
            FontFamily = new FontFamily("monospace"),
            FontSize = 12
        };
        Grid.SetColumn(mark, 2);
        row.Children.Add(mark);
        SelectableTextBlock text = new()
        {
            Text = line.Text.Length == 0 ? " " : line.Text,
            Foreground = foreground,
            FontFamily = new FontFamily("monospace"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap
        };
        Grid.SetColumn(text, 3);
        row.Children.Add(text);
        return new Border
        {
            Background = background,
            Padding = new Thickness(0, 1),
            Child = row
        };
    }

    void HighlightChatCards()
    {
        foreach ((System.Guid sessionId, (_, TreeViewItem item, _, _)) in chatNodes)
        {
            if (item.Header is not Border card)
                continue;
            // Selection is compared by reference against the tree's selected item, because the
            // cards themselves carry no selection state.
            bool selected = ReferenceEquals(sessionTree.SelectedItem, item);
            card.BorderBrush = selected ? Accent : Brushes.Transparent;
            card.Background = selected ? Avalonia.Media.Brush.Parse("#17222E") : Brushes.Transparent;
        }
    }

    void SetSidebar(bool open)
    {
        // Collapsing the sidebar must drop the column MinWidth to zero first, otherwise the 210
        // minimum keeps the column visible even with a zero width. Column 1 is the splitter track,
        // so it is sized to 5 when open and 0 when closed.
        shellGrid.ColumnDefinitions[0].MinWidth = open ? 210 : 0;
        shellGrid.ColumnDefinitions[0].Width = new GridLength(open ? 265 : 0);
        shellGrid.ColumnDefinitions[1].Width = new GridLength(open ? 5 : 0);
        sidebarPanel.IsVisible = open;
        sidebarSplit.IsVisible = open;
        // The toggle button is only shown while the sidebar is hidden, because it is the way to
        // reopen it.
        sidebarToggle.IsVisible = !open;
    }
}
