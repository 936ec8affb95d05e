/*
 * Builds the main window's sidebar and chat page and switches which page is shown. BuildSidebar
 * stacks a brand row, one button per page, the new-chat and add-project actions, the session tree
 * and an account and version footer, and it records each page button in navigation. The tree's
 * selection handler either opens the chosen chat session or remembers the chosen project root for
 * new chats. BuildChat lays out the chat header, project row, run view, task input and a resizable
 * inspector column in chatGrid. Navigate highlights the page buttons that BuildSidebar registered,
 * clears both hosts and then fills them for the named page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    private Control BuildSidebar()
    {
        // The stream is disposed when BuildSidebar returns, after the bitmap has been built from
        // it.
        using var iconStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://pelnotro-agents-hub-native/Assets/icon.png"));
        var icon = new Avalonia.Controls.Image
        {
            Source = new Avalonia.Media.Imaging.Bitmap(iconStream) as Avalonia.Media.IImage,
            Width = 30, Height = 34, Stretch = Avalonia.Media.Stretch.Uniform
        };
        var brand = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        brand.Children.Add(icon);
        var brandText = Stack(0, Text("PELNOTRO", 18, Accent), Text("Agents Hub", 10, Muted));
        brandText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(brandText, 1);
        brand.Children.Add(brandText);
        var collapse = new Button { Content = LineIcon(UiIcons["close"], Muted, 14), Padding = new Avalonia.Thickness(6), Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0), VerticalAlignment = VerticalAlignment.Top };
        ToolTip.SetTip(collapse, "Hide the sidebar");
        collapse.Click += (_, _) => SetSidebar(false);
        // The grid is widened to three columns so the collapse button takes column 2, while the
        // icon stays in column 0 and the brand text in column 1.
        brand.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        Grid.SetColumn(collapse, 2);
        brand.Children.Add(collapse);
        brand.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        // nav collects the brand row, the page buttons, the action row and the section heading
        // from top to bottom.
        var nav = Stack(2, brand);
        nav.Margin = new Avalonia.Thickness(0, 0, 0, 6);
        string[] groupsLeft = ["Chat", "Agents World", "Workflows", "Connections", "Code changes"];
        foreach (var name in groupsLeft)
        {
            // Each iteration's lambda captures its own name, so every button navigates to its own
            // page.
            var item = Button(name, () => { Navigate(name); return Task.CompletedTask; });
            // The plain text content set by the helper is replaced with the sidebar label for the
            // page.
            item.Content = SidebarLabel(name);
            item.Classes.Add("nav");
            // Recording the button under its page name lets Navigate set its "selected" class and
            // its icon colour later.
            navigation.Add(name, item);
            nav.Children.Add(item);
        }
        var newChat = SidebarRow("New chat", CreateChatAsync);
        newChat.Classes.Add("primary");
        // The visible text is set here and replaces the label that SidebarRow was given.
        newChat.Content = "+  New chat";
        newChat.HorizontalContentAlignment = HorizontalAlignment.Center;
        ToolTip.SetTip(newChat, "Start a new chat with its own workflow (Ctrl+N)");
        var addProject = new Button { Content = LineIcon("M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2zM12 10v6M9 13h6", Muted, 18), VerticalAlignment = VerticalAlignment.Stretch, Padding = new Avalonia.Thickness(10, 6) };
        ToolTip.SetTip(addProject, "Add project");
        Avalonia.Automation.AutomationProperties.SetName(addProject, "Add project");
        // Like the other actions, AddProjectAsync runs through GuardAsync rather than being
        // awaited directly.
        addProject.Click += async (_, _) => await GuardAsync(AddProjectAsync);
        var actions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6, Margin = new Avalonia.Thickness(0, 10, 0, 8) };
        actions.Children.Add(newChat); Grid.SetColumn(addProject, 1); actions.Children.Add(addProject);
        nav.Children.Add(actions);
        nav.Children.Add(Text("Projects and chats", 11, Muted));
        sessionTree.Background = Brushes.Transparent;
        sessionTree.SelectionChanged += async (_, _) =>
        {
            // Selections that SyncProjectTree makes while it rebuilds the tree are not the user's.
            if (updatingSessions) return;
            // A chat row carries its session id and a project row its root. Picking the chat that
            // is already selected does nothing, so the draft is not flushed and the view is not
            // refreshed without a change.
            if (sessionTree.SelectedItem is TreeViewItem { Tag: Guid session } && session != currentSession?.Id)
            {
                // SwitchSession flushes the draft before the current chat changes, so it is saved
                // under the chat being left, not the one being opened.
                await GuardAsync(new SessionLink { id = session, owner = this }.OpenAsync);
            }
            else if (sessionTree.SelectedItem is TreeViewItem { Tag: string project })
            {
                // New chats are created in the project picked last.
                selectedProjectRoot = project;
                // The chat cards are highlighted again for the newly chosen project; no session is
                // opened for a project row.
                HighlightChatCards();
            }
        };
        var sidebar = new DockPanel();
        DockPanel.SetDock(nav, Dock.Top);
        sidebar.Children.Add(nav);
        versionLabel.Text = "PELNOTRO " + CurrentVersion;
        var signOut = Button("Sign out", SignOutAsync);
        signOut.Padding = new Avalonia.Thickness(8, 3); signOut.FontSize = 11;
        ToolTip.SetTip(signOut, "Sign out of PELNOTRO to use another account");
        var accountRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        accountRow.Children.Add(accountLabel);
        Grid.SetColumn(signOut, 1);
        accountRow.Children.Add(signOut);
        var bottom = Stack(4, accountRow, sessionActivity, versionLabel);
        bottom.Margin = new Avalonia.Thickness(4, 8, 0, 0);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // allowanceCard holds the same footer stack, so other code can reach it.
        allowanceCard = bottom;
        sidebar.Children.Add(bottom);
        // The tree is added last and docked to neither edge, so the DockPanel gives it all the
        // height left between nav at the top and the footer at the bottom.
        sidebar.Children.Add(sessionTree);
        return new Border
        {
            Background = Brush.Parse("#090F15"),
            BorderBrush = Brush.Parse("#253342"),
            BorderThickness = new Avalonia.Thickness(0, 0, 1, 0),
            Padding = new Avalonia.Thickness(10, 12),
            Child = sidebar
        };
    }

    private Control BuildChat()
    {
        // The title is styled as a large transparent, borderless field so it reads as a heading.
        chatTitle.FontSize = 23;
        chatTitle.FontWeight = FontWeight.SemiBold;
        chatTitle.Background = Brushes.Transparent;
        chatTitle.BorderThickness = new Avalonia.Thickness(0);
        project.MinWidth = 150; project.FontSize = 12; project.Foreground = Muted; project.Background = Brushes.Transparent;
        var projectRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 6 };
        projectRow.Children.Add(project);
        var browse = Button("Browse…", BrowseAsync);
        Grid.SetColumn(browse, 1);
        projectRow.Children.Add(browse);
        var projectMenu = new ContextMenu();
        // ChatActions shares the project menu. Its more button is assigned below, so the delete,
        // remove, open-menu and stop handlers all act through this one object.
        var chatActions = new ChatActions { owner = this, projectMenu = projectMenu };
        var worktreeNew = new MenuItem { Header = "New Git worktree chat" };
        // Menu click handlers are synchronous, so the task from GuardAsync is discarded instead of
        // awaited.
        worktreeNew.Click += (_, _) => _ = GuardAsync(CreateWorktreeChatAsync);
        var prepareBtn = new MenuItem { Header = "Prepare project dependencies" };
        prepareBtn.Click += (_, _) => _ = GuardAsync(PrepareProjectAsync);
        var deleteChat = new MenuItem { Header = "Delete this chat…" };
        deleteChat.Click += (_, _) => _ = GuardAsync(chatActions.DeleteChatAsync);
        var removeProject = new MenuItem { Header = "Remove this project…" };
        removeProject.Click += (_, _) => _ = GuardAsync(chatActions.RemoveProjectAsync);
        projectMenu.ItemsSource = new Control[] { worktreeNew, prepareBtn, new Separator(), deleteChat, removeProject };
        var more = chatActions.more = new Button { Content = "⋯" };
        ToolTip.SetTip(more, "Chat and project actions");
        // The menu has no fixed owner, so it opens at the button.
        more.Click += chatActions.OpenProjectMenu;
        Grid.SetColumn(more, 2);
        projectRow.Children.Add(more);
        // The same two project commands from the menu are also shown as visible buttons, and
        // projectActionsBar keeps a reference to that row.
        var projectGroup = Row(
            Button("New worktree chat", CreateWorktreeChatAsync),
            Button("Prepare dependencies", PrepareProjectAsync));
        projectActionsBar = projectGroup;
        var titleBlock = Stack(2, chatTitle);
        var headerRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 14 };
        headerRow.Children.Add(titleBlock);
        var actionsRow = Row(stopChatButton);
        actionsRow.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actionsRow, 1);
        headerRow.Children.Add(actionsRow);
        // The header stacks, in order, the title and stop button, the project row, the workspace
        // badge, the project buttons and the tracker bar.
        var top = Stack(8, headerRow, projectRow, workspaceBadge, projectGroup, trackerBar);
        flow.Margin = new Avalonia.Thickness(0, 0, 0, 6);
        runButton.Classes.Add("primary");
        runButton.Click += async (_, _) => await GuardAsync(StartRunAsync);
        stopChatButton.Click += chatActions.StopSession;
        // A NaN height lets the box size itself to its text, so it grows from 46 to at most 150
        // pixels. Input is capped at 32000 characters.
        task.MinHeight = 46; task.MaxHeight = 150; task.Height = double.NaN; task.MaxLength = 32000;
        task.TextWrapping = TextWrapping.Wrap;
        task.VerticalContentAlignment = VerticalAlignment.Center;
        task.BorderThickness = new Avalonia.Thickness(0); task.Background = Brushes.Transparent;
        // The input row has three columns: chat icon, task text in the stretching middle column,
        // and the action buttons.
        var taskShell = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        var chatMarker = LineIcon(UiIcons["chat"], Muted, 20);
        chatMarker.VerticalAlignment = VerticalAlignment.Center;
        taskShell.Children.Add(chatMarker);
        Grid.SetColumn(task, 1); taskShell.Children.Add(task);
        runButton.Padding = new Avalonia.Thickness(18, 10);
        var fromTrackerInline = IconButton("From tracker", "plus", ImportFromTrackerAsync, false);
        ToolTip.SetTip(fromTrackerInline, "Start from a Jira issue, Trello card, or GitHub/GitLab issue");
        // BuildSuggest runs here, before suggestButton goes into the action row and suggestCard
        // into the bottom chrome.
        BuildSuggest();
        var actionsBox = Row(fromTrackerInline, suggestButton, runButton);
        actionsBox.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actionsBox, 2);
        taskShell.Children.Add(actionsBox);
        var taskBox = Frame(taskShell);
        taskBox.Padding = new Avalonia.Thickness(14, 8);
        taskBox.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        ToolTip.SetTip(taskBox, "Saved in this project chat");
        // Status text is limited to two lines and ends in an ellipsis, so long messages cannot
        // push the recovery buttons down.
        status.MaxLines = 2; status.MaxHeight = 42; status.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        recoveryPanel = Stack(5, status, Row(reviewFilesButton, continueReviewButton, retryButton, acceptLimitsButton));
        recoveryPanel.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        messageScroll.Content = messages;
        messageScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        processAction.MaxLines = 1; processAction.MaxHeight = 20; processAction.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        processInfo.MaxLines = 2;
        processTitle.MaxLines = 1;
        processStats.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        // The workspace opens on the first tab, the stage tree and logs.
        workspaceTabs = new TabControl
        {
            ItemsSource = new[]
            {
                new TabItem { Header = "Stage tree & logs", FontSize = 14, Content = BuildStageDetails() },
                new TabItem { Header = "Conversation", FontSize = 14, Content = messageScroll },
                new TabItem { Header = "Workflow log", FontSize = 14, Content = BuildLogTab() },
                new TabItem { Header = "Preview", FontSize = 14, Content = BuildPreview() }
            },
            SelectedIndex = 0
        };
        // BuildRunViewParts runs before runView is wrapped in runScroll on the next line.
        BuildRunViewParts();

        runScroll = new ScrollViewer { Content = runView, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Avalonia.Thickness(0, 0, 8, 0) };
        // The three rows hold the header at its natural height, the scrolling run view in all
        // remaining space, and the suggestion card with the task box at the bottom.
        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), ClipToBounds = true };
        body.Children.Add(top);
        Grid.SetRow(runScroll, 1); body.Children.Add(runScroll);
        var bottomChrome = Stack(0, suggestCard, taskBox);
        Grid.SetRow(bottomChrome, 2); body.Children.Add(bottomChrome);

        // Columns are the chat body (star), a 6-pixel splitter and a 310-pixel inspector. Dragging
        // the splitter resizes the columns on both sides of it.
        chatGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,310"), ColumnSpacing = 6 };
        chatGrid.ClipToBounds = true;
        chatGrid.Children.Add(body);
        inspectorSplitter = new GridSplitter { Width = 6, ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brush.Parse("#253342") };
        Grid.SetColumn(inspectorSplitter, 1); chatGrid.Children.Add(inspectorSplitter);
        Grid.SetColumn(inspectorHost, 2); chatGrid.Children.Add(inspectorHost);

        return chatGrid;
    }

    private void Navigate(string page)
    {
        // Reset the panes a previous visit may have populated so nothing from
        // another page bleeds through.
        inspectorHost.Content = null;
        // Both hosts are emptied before new content is assigned, so a control such as
        // workflowContent is detached from one host before it is placed in the other.
        pageHost.Content = null;
        activePage = page;
        // The stage actions are shown only on the Workflows page.
        stageActions.IsVisible = page == "Workflows";
        pageName.Text = page;
        // Only the button whose label matches the page gets the "selected" class and a white icon
        // stroke. For example, Navigate("Chat") turns Chat white and sets the others back to
        // Muted. Labels without an entry in navIcons change only their class.
        foreach (var (label, button) in navigation)
        {
            button.Classes.Set("selected", label == page);
            if (navIcons.TryGetValue(label, out var ic))
                ic.Stroke = label == page ? Brushes.White : Muted;
        }

        // A page name that matches no case leaves both hosts empty after the reset above.
        switch (page)
        {
            case "Chat":
                pageHost.Content = chatContent;
                // On the Chat page the workflow view sits in the inspector column next to the
                // conversation, then the inspector is adjusted and the conversation rendered.
                inspectorHost.Content = workflowContent;
                AdjustInspector();
                RenderConversation();
                break;
            case "Workflows":
                // Here the workflow view fills the main host, and the inspector stays empty from
                // the reset.
                pageHost.Content = workflowContent;
                break;
            case "Connections":
                // Permission settings are refreshed before the page is shown. The connection check
                // is started but not awaited, so Navigate returns without waiting for it.
                RefreshPermissionSettings();
                pageHost.Content = connectionContent;
                AutoCheckConnectionsAsync();
                break;
            case "Run history":
                pageHost.Content = runHistoryContent;
                break;
            case "Agents World":
                // The world is rendered before its scroll viewer is shown.
                RenderWorld();
                pageHost.Content = worldScroll;
                break;
            case "Code changes":
                // The changes view is built anew on every visit, not reused.
                pageHost.Content = BuildChanges();
                break;
        }
    }
}
