/*
 * Startup code for the main window: it loads chat sessions, attaches each stored run that has no
 * session to one, chooses the session to show, then builds the window's styles, layout, keyboard
 * shortcuts, timers and close handling. InitializeSessions fills the shared sessions and runs
 * lists and sets currentSession, persisting every change it makes through store. InitializeWindow
 * builds the page contents, places the sidebar, a splitter and the main shell in a three-column
 * grid, and wires events. Its final refreshes and the first-run check read currentSession, stages,
 * runs and the text fields, and several handlers share the sessionDirty, loadingSession and
 * activeRuns state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using System.Net.Http;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs without a SessionId get a session and are saved back, so on the next start they no
    /// longer match the filter below and are skipped.
    /// </summary>
    private void InitializeSessions(WorkflowSettings defaults)
    {
        sessions.AddRange(store.ReadSessions());
        // ToArray takes a snapshot because the loop replaces entries in runs by index, which would
        // break enumeration of the live list.
        foreach (var run in runs.Where(run => run.SessionId == null).ToArray())
        {
            // A session whose Id equals the run's Id is reused; otherwise one is built from the
            // run's task, creation time, project and stages. Setting Updated to Created lets the
            // recency ordering below place it by when the run was made.
            var session = sessions.FirstOrDefault(session => session.Id == run.Id) ?? new(run.Id, ShortTask(run.Task), run.Created, new(run.Project, run.Stages, "", "", 6000000L)) { Updated = run.Created };
            // Only a newly built session is saved and added, so a reused one is not duplicated in
            // the list or the store.
            if (!sessions.Any(item => item.Id == session.Id)) { store.SaveSession(session); sessions.Add(session); }
            var linked = run with { SessionId = session.Id };
            store.Save(linked);
            // The in-memory list gets the linked copy at the same position, so later code sees the
            // SessionId that was just persisted.
            runs[runs.FindIndex(item => item.Id == run.Id)] = linked;
        }
        // Guarantees at least one session, so the First() call on the next line cannot throw on an
        // empty list.
        if (sessions.Count == 0) sessions.Add(store.CreateSession(defaults));
        // The stored selection wins when its Id still exists. Otherwise the session with the
        // latest Updated is chosen: with sessions updated on days 3 and 7 and no match, the day-7
        // one is picked.
        currentSession = sessions.FirstOrDefault(session => session.Id == store.ReadSelectedSession()) ?? sessions.OrderByDescending(session => session.Updated).First();
        LoadSessionFields();
        // Saving the choice makes a fallback pick the stored selection on the next start.
        store.SaveSelectedSession(currentSession.Id);
    }

    private void InitializeWindow()
    {
        Title = "PELNOTRO Agents Hub — The Wise AI Workspace";
        Width = 1440;
        Height = 960;
        MinWidth = 880;
        MinHeight = 620;
        Background = Brush.Parse("#080D12");
        FontSize = 13;
        // The stream is disposed once the WindowIcon has been constructed from it.
        using var iconStream = AssetLoader.Open(new Uri("avares://pelnotro-agents-hub-native/Assets/icon.png"));
        Icon = new WindowIcon(iconStream);
        Styles.Add(new Style(selector => selector.OfType<Button>())
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Button.PaddingProperty, new Thickness(12, 8)),
                new Setter(Avalonia.Controls.Button.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Avalonia.Controls.Button.BackgroundProperty, Brush.Parse("#131E29")),
                new Setter(Avalonia.Controls.Button.BorderBrushProperty, Brush.Parse("#2E4358")),
                new Setter(Avalonia.Controls.Button.BorderThicknessProperty, new Thickness(1))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(Avalonia.Controls.Button.BackgroundProperty, GoldFill(Color.Parse("#E6C48C"), Color.Parse("#C79B58"))),
                new Setter(Avalonia.Controls.Button.BorderBrushProperty, Brush.Parse("#E6C48C")),
                new Setter(Avalonia.Controls.Button.ForegroundProperty, Brush.Parse("#15120D")),
                new Setter(Avalonia.Controls.Button.FontWeightProperty, FontWeight.Bold)
            }
        });
        // Targets the content presenter inside selected items of list boxes with the "pipeline"
        // class. This is narrower than the general selected-item style further down.
        Styles.Add(new Style(selector => selector.OfType<ListBox>().Class("pipeline").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#1B2836")) }
        });
        Styles.Add(new Style(selector => selector.OfType<Button>().Class("nav"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Brushes.Transparent), new Setter(BorderBrushProperty, Brushes.Transparent),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(PaddingProperty, new Thickness(12, 6))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<Button>().Class("selected"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, GoldFill(Color.Parse("#B98C4E"), Color.Parse("#7C5D30"))),
                new Setter(BorderBrushProperty, Brush.Parse("#E0B676")),
                new Setter(ForegroundProperty, Brushes.White),
                new Setter(FontWeightProperty, FontWeight.SemiBold)
            }
        });
        Styles.Add(new Style(selector => selector.OfType<ListBox>())
        {
            Setters =
            {
                new Setter(ListBox.BackgroundProperty, Brush.Parse("#0B131B")),
                new Setter(ListBox.BorderThicknessProperty, new Thickness(0))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<ListBoxItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Brush.Parse("#1A2835")),
                new Setter(BorderBrushProperty, Brush.Parse("#9A7044")),
                new Setter(BorderThicknessProperty, new Thickness(1)),
                new Setter(CornerRadiusProperty, new CornerRadius(7)),
            }
        });
        Styles.Add(new Style(selector => selector.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.BackgroundProperty, Brush.Parse("#0B131B")),
                new Setter(TextBox.BorderBrushProperty, Brush.Parse("#33475A")),
                new Setter(TextBox.CornerRadiusProperty, new CornerRadius(7))
            }
        });
        Styles.Add(new Style(selector => selector.OfType<ComboBox>())
        {
            Setters = { new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch) }
        });
        // Expander header and content brushes are overridden through resources, leaving only the
        // pointer-over and pressed states tinted.
        Resources["ExpanderHeaderBackground"] = Brushes.Transparent;
        Resources["ExpanderHeaderBackgroundPointerOver"] = Brush.Parse("#16222E");
        Resources["ExpanderHeaderBackgroundPressed"] = Brush.Parse("#16222E");
        Resources["ExpanderContentBackground"] = Brushes.Transparent;
        Resources["ExpanderHeaderBorderBrush"] = Brushes.Transparent;
        Resources["ExpanderContentBorderBrush"] = Brushes.Transparent;
        // Clears the template root's background for selected tree items, so selection in the
        // session tree is not shown by a fill.
        Styles.Add(new Style(selector => selector.OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) }
        });
        ScrollViewer.SetHorizontalScrollBarVisibility(sessionTree, ScrollBarVisibility.Disabled);
        // Page contents are built once here, before Navigate is called at the end, and pageHost
        // shows one of them.
        workflowContent = BuildWorkflow();
        runHistoryContent = BuildRuns();
        connectionContent = BuildConnections();
        chatContent = BuildChat();
        worldScroll.Content = world;
        var shell = new DockPanel();
        var header = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(22, 18) };
        sidebarToggle = new()
        {
            Content = LineIcon(UiIcons["menu"], Muted, 18), IsVisible = false,
            Padding = new(6), Background = Brushes.Transparent, BorderThickness = new(0)
        };
        ToolTip.SetTip(sidebarToggle, "Show the sidebar");
        sidebarToggle.Click += (_, _) => SetSidebar(true);
        header.Children.Add(Row(sidebarToggle, pageName, Text("/", 14, Muted), Text("Workspace", 14, Muted), Text("/", 14, Muted), crumbProject));
        statusPill.Child = globalStatus;
        var systemStatus = Row(Text("●  LOCAL WORKSPACE", 11, Brush.Parse("#59C599")), statusPill);
        systemStatus.VerticalAlignment = VerticalAlignment.Center;
        systemStatus.Children.Add(AvatarChip());
        Grid.SetColumn(systemStatus, 1);
        header.Children.Add(systemStatus);
        var headerFrame = new Border { BorderBrush = Brush.Parse("#253342"), BorderThickness = new(0, 0, 0, 1), Child = header };
        DockPanel.SetDock(headerFrame, Dock.Top);
        shell.Children.Add(headerFrame);
        var noticeFrame = new Border { Padding = new(18, 0, 18, 8), Child = notice };
        DockPanel.SetDock(noticeFrame, Dock.Bottom);
        shell.Children.Add(noticeFrame);
        pageHost.Margin = new(20, 16, 20, 12);
        shell.Children.Add(pageHost);
        // Column 0 is the sidebar at 265 px, column 1 the 5 px splitter and column 2 the shell,
        // which takes the rest of the width.
        var root = new Grid
        {
            ColumnDefinitions = new("265,5,*")
        };
        shellGrid = root;
        // These bounds hold the sidebar between 185 and 360 px while the splitter is dragged.
        root.ColumnDefinitions[0].MinWidth = 185;
        root.ColumnDefinitions[0].MaxWidth = 360;
        sidebarPanel = BuildSidebar();
        root.Children.Add(sidebarPanel);
        // PreviousAndNext makes a drag trade width between the sidebar column and the shell
        // column.
        var sidebarGrid = new GridSplitter { Width = 5, ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brush.Parse("#253342") };
        sidebarSplit = sidebarGrid;
        Grid.SetColumn(sidebarGrid, 1);
        root.Children.Add(sidebarGrid);
        Grid.SetColumn(shell, 2);
        root.Children.Add(shell);
        appShell = root;
        Content = root;
        ApplyAccess();
        SizeChanged += (_, _) => AdjustInspector();
        KeyDown += async (_, args) =>
        {
            // Shortcuts need Control or Meta held. N creates a chat on any page; Enter starts a
            // run only while the Chat page is active.
            if ((args.KeyModifiers & (KeyModifiers.Meta | KeyModifiers.Control)) == 0) return;
            if (args.Key == Key.N) { args.Handled = true; await GuardAsync(CreateChatAsync); }
            if (args.Key == Key.Enter && activePage == "Chat") { args.Handled = true; await GuardAsync(StartRunAsync); }
        };
        // The loadingSession check keeps programmatic filling of these fields from marking the
        // draft as changed.
        task.TextChanged += (_, _) => { if (!loadingSession) sessionDirty = true; };
        project.TextChanged += (_, _) => { if (!loadingSession) sessionDirty = true; };
        chatTitle.TextChanged += (_, _) => { if (!loadingSession) sessionDirty = true; };
        // The timer writes the draft only when something changed, routes the write through
        // GuardAsync, and does not await the returned task.
        draftTimer.Tick += (_, _) => { if (sessionDirty) GuardAsync(() => { FlushSession(); return Task.CompletedTask; }); };
        draftTimer.Start();
        processTimer.Tick += (_, _) => UpdateElapsed();
        processTimer.Start();
        // The draft is flushed first; an IO or access error is shown in the notice and does not
        // stop the close. If any run is active, the close is cancelled, closingAfterStop is set
        // and every run's source is cancelled from a snapshot.
        Closing += (_, args) =>
        {
            try { FlushSession(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { notice.Text = "The draft could not be saved: " + error.Message; }
            if (activeRuns.Count == 0) return;
            args.Cancel = true;
            closingAfterStop = true;
            foreach (var source in activeRuns.Values.ToArray()) source.Cancel();
        };
        // After the window has closed, windowLifetime is cancelled and both timers are stopped
        // before the store is disposed.
        Closed += (_, _) =>
        {
            windowLifetime.Cancel();
            draftTimer.Stop();
            processTimer.Stop();
            store.Dispose();
        };
        Navigate("Chat");
        ScheduleScreenshot();
        RefreshSessionList();
        // The first stage is selected, or -1 is passed when there are no stages.
        RefreshStages(stages.Count == 0 ? -1 : 0);
        RefreshRuns();
        RenderConversation();
        // Store warnings are shown one per line.
        if (store.Warnings.Count > 0) notice.Text = string.Join("\n", store.Warnings);
        // A first start is detected by: no runs, a session titled "New chat", empty project and
        // task fields, and the default stage list. In that case the Connections page opens, and
        // the welcome text is appended after any warnings.
        if (runs.Count == 0 && currentSession?.Title == "New chat" && string.IsNullOrWhiteSpace(project.Text) && string.IsNullOrWhiteSpace(task.Text) && stages.SequenceEqual(WorkflowSettings.Default.Stages))
        {
            Navigate("Connections");
            notice.Text = (store.Warnings.Count > 0 ? notice.Text + "\n" : "") + "Welcome to PELNOTRO. Choose an agent and select Set up & sign in. No developer runtime installation is needed.";
        }
    }
}
