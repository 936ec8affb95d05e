using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Pelnotro.Native.Desktop;
internal sealed partial class MainWindow : Window
{
    private void RefreshPreview(bool force = false)
    {
        if (workspaceTabs is null) return;
        var run = SelectedRun();
        var images = run is null ? [] : PreviewEvidence.Images(store, run);
        // Summarises everything the panel shows. This covers stage, status, the time of the last
        // activity, and each image path with its modified time. Redrawing is skipped when nothing
        // changed, unless force is set.
        var signature = run is null ? "" : $"{run.Id}:{run.StageIndex}:{run.Status}:{run.Activities.LastOrDefault()?.Time}:{string.Join('|', images.Select(i => i.Path + i.Modified))}";
        if (!force && signature == previewSignature) return;
        previewSignature = signature;
        // Reads the selected path before previewImages is replaced, because the index is only
        // meaningful against the old array.
        var selected = previewFiles.SelectedIndex >= 0 && previewFiles.SelectedIndex < previewImages.Length ? previewImages[previewFiles.SelectedIndex].Path : null;
        // Compared before previewRunId is overwritten on the next line. Null equals null, so
        // refreshing with no run counts as the same run.
        bool sameRun = previewRunId == run?.Id;
        previewRunId = run?.Id;
        previewImages = images;
        previewFiles.ItemsSource = images.Select(i => $"Stage {i.StageIndex + 1} · {Path.GetFileName(i.Path)}").ToArray();
        // Keeps the previously selected screenshot when the same run is refreshed. FindIndex
        // returns -1 when that file is gone, and Math.Max turns that into the first image. A
        // different run always starts at index 0.
        previewFiles.SelectedIndex = images.Length == 0 ? -1 : sameRun ? Math.Max(0, Array.FindIndex(images, i => i.Path == selected)) : 0;
        ShowPreviewImage();
        previewResults.Children.Clear();
        if (run is null) { previewResults.Children.Add(Text("Start a workflow to collect evidence.", 13, Muted)); return; }
        previewResults.Children.Add(Text($"{run.Status} · {run.Detail}", 13, Accent));
        // Completed stages come first, then the current one. OfType drops a null Current.
        foreach (var result in run.Completed.Append(run.Current).OfType<StageResult>().ToArray())
        {
            previewResults.Children.Add(Text(result.Name, 15, Accent));
            if (result.Diagnostics.Length > 0) previewResults.Children.Add(Text(result.Diagnostics, 12));
            foreach (var link in FigmaTools.Artifacts(result.Report))
            {
                previewResults.Children.Add(Text("Figma · agent-reported artifact", 11, Muted));
                // The link is checked again when the button is clicked, before the URI is
                // launched. The handler does nothing for a link that fails ValidUrl.
                previewResults.Children.Add(Button("Open design in Figma ↗", async () => { if (FigmaTools.ValidUrl(link)) await Launcher.LaunchUriAsync(new Uri(link)); }));
            }
            Expander report = new() { Header = "Agent-reported results", Content = Text(result.Report, 12) };
            previewResults.Children.Add(report);
        }
        // Shows at most the last 10 of these activities. Verification and Attention entries always
        // show. Tool entries show only when their message contains "failed" or "error", with any
        // casing.
        foreach (var activity in run.Activities.Where(a => a.Kind is "Verification" or "Attention" || a.Kind == "Tool" && (a.Message.Contains("failed", StringComparison.OrdinalIgnoreCase) || a.Message.Contains("error", StringComparison.OrdinalIgnoreCase))).TakeLast(10))
            previewResults.Children.Add(Text($"{activity.Kind} · {activity.Message}", 12));
        if (images.Length == 0) previewResults.Children.Add(Text("No captured screenshots yet. Browser readiness does not establish that the application passed its smoke tests.", 12, Muted));
    }

    private async Task ExpandScreenshotAsync()
    {
        var i = previewFiles.SelectedIndex;
        if (i < 0 || i >= previewImages.Length || !PreviewEvidence.SafeImage(previewImages[i].Path)) return;
        var path = previewImages[i].Path;
        // The header is probed from a copy of the bytes so the size checks run before Avalonia
        // decodes the file. The file is then opened again for the real decode.
        using var encoded = SkiaSharp.SKData.CreateCopy(File.ReadAllBytes(path));
        using var codec = SkiaSharp.SKCodec.Create(encoded);
        // Rejects images with no decoder or a side outside 1 to 16000 pixels. Also rejects images
        // over 40 million pixels, so the full decode below is never attempted on them. The
        // multiply is done in long so 16000x16000 cannot overflow int.
        if (codec is null || codec.Info.Width < 1 || codec.Info.Width > 16000 || codec.Info.Height < 1 || codec.Info.Height > 16000 || (long)codec.Info.Width * codec.Info.Height > 40_000_000) return;
        // Caps the decode width at 1600 pixels and also at the width that gives a height of 2400.
        // Example: for 1000x6000 the result is min(1000, 1000*2400/6000=400) = 400. Math.Max keeps
        // it at least 1 for very tall images.
        int width = Math.Max(1, Math.Min(Math.Min(1600, codec.Info.Width), (int)((long)codec.Info.Width * 2400 / codec.Info.Height)));
        using var stream = File.OpenRead(path);
        using var bitmap = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, width, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        Window viewer = new() { Title = "Preview · " + Path.GetFileName(path), Width = 1180, Height = 820, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new Image { Source = bitmap, Stretch = Stretch.Uniform, Margin = new Thickness(12) } };
        await viewer.ShowDialog(this);
    }

    private Control BuildFigmaConnection()
    {
        ComboBox account = new();
        SetAccounts(account, Agent.Codex, null);
        TextBox reference = new() { PlaceholderText = "Paste a Figma file or frame link", MaxLength = 2048 };
        TextBlock status = Text("Connect Figma using the official Codex OAuth flow. Figma permissions are checked before a model starts.", 12, Muted);
        // The buttons' logic is FigmaSetup: Codex set-up and its Figma sign-in terminal, and the
        // design stages for the pasted link.
        FigmaSetup figma = new() { owner = this, account = account, status = status, reference = reference };
        return Frame(Stack(10,
            Text("Figma design connection", 18, Accent),
            Text("Codex account", 12, Muted), account,
            Button("Refresh accounts", figma.RefreshAccountsAsync),
            Button("Connect Figma ↗", figma.ConnectAsync),
            status,
            Text("Plan and Review stages read designs. Design stages can edit the canvas when enabled. Figma access and seat permissions apply.", 12, Muted),
            reference,
            Button("Use Figma design workflow", figma.ApplyAsync)
        ));
    }

    private void SyncProjectTree()
    {
        // Set for the whole rebuild, and cleared in finally even if it throws. Selection handlers
        // can check it to ignore changes made here.
        updatingSessions = true;
        try
        {
            // Assigned only once, because resetting ItemsSource would rebuild the whole tree and
            // lose expansion and selection.
            if (!ReferenceEquals(sessionTree.ItemsSource, projectItems)) sessionTree.ItemsSource = projectItems;
            var groups = ChatProjects.Group(sessions);
            HashSet<Guid> present = [];
            foreach (var group in groups)
            {
                if (!projectNodes.TryGetValue(group.Root, out var projectNode))
                {
                    TextBlock projectTitle = Text(group.Name, 12, Accent);
                    projectTitle.MaxLines = 1;
                    projectTitle.TextTrimming = TextTrimming.CharacterEllipsis;
                    var projectChildren = new ObservableCollection<TreeViewItem>();
                    // Copied into a local so each project's menu actions capture their own root.
                    string actionRoot = group.Root;
                    Control projectRow = RowWithMenu(projectTitle, "Project actions",
                        ("New chat in this project", () => { selectedProjectRoot = actionRoot; return CreateChatAsync(); }),
                        ("Remove project…", () => RemoveProjectAsync(actionRoot)));
                    TreeViewItem projectItem = new() { Header = projectRow, ItemsSource = projectChildren, IsExpanded = true, Tag = group.Root };
                    ToolTip.SetTip(projectItem, group.Root.Length == 0 ? "Choose a project folder" : group.Root);
                    projectNode = (projectItem, projectChildren, projectTitle);
                    projectNodes.Add(group.Root, projectNode);
                    projectItems.Add(projectItem);
                }
                projectNode.Title.Text = $"{group.Name} ({group.Sessions.Length})";
                foreach (var session in group.Sessions)
                {
                    present.Add(session.Id);
                    // A chat whose project root changed is detached from its old project node. The
                    // next block then recreates it under the new group.
                    if (chatNodes.TryGetValue(session.Id, out var existing) && existing.Project != group.Root)
                    {
                        if (projectNodes.TryGetValue(existing.Project, out var oldProject)) oldProject.Children.Remove(existing.Node);
                        chatNodes.Remove(session.Id);
                    }
                    if (!chatNodes.TryGetValue(session.Id, out var node))
                    {
                        TextBlock title = Text(session.Title, 12);
                        title.MaxLines = 1;
                        title.TextTrimming = TextTrimming.CharacterEllipsis;
                        TextBlock meta = Text("", 10, Muted);
                        var content = Stack(2, title, meta);
                        // Captured per chat so the delete action targets this chat, not the loop
                        // variable.
                        Guid chatId = session.Id;
                        Control row = RowWithMenu(content, "Chat actions", ("Delete chat…", () => DeleteChatAsync(chatId)));
                        TreeViewItem item = new() { Header = new Border { BorderThickness = new Thickness(2, 0, 0, 0), BorderBrush = Brushes.Transparent, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 0, 4), Child = row }, Tag = session.Id };
                        node = (group.Root, item, title, meta);
                        chatNodes.Add(session.Id, node);
                        projectNode.Children.Add(item);
                    }
                    node.Title.Text = session.Title;
                    var latest = runs.Where(run => run.SessionId == session.Id).OrderByDescending(run => run.Created).FirstOrDefault();
                    node.Meta.Text = (session.Settings.WorktreeBranch.Length > 0 ? "⑂ " : "") + "● " + (latest is null ? "Draft" : StatusLabel(latest.Status)) + $" · {session.Updated:HH:mm}";
                    node.Meta.Foreground = StatusBrush(latest?.Status);
                    ToolTip.SetTip(node.Node, session.Settings.Project + (session.Settings.WorktreeBranch.Length > 0 ? "\nBranch: " + session.Settings.WorktreeBranch : ""));
                }
            }
            // Removes nodes for chats that are no longer in any group. ToArray is needed because
            // chatNodes is modified inside the loop.
            foreach (var id in chatNodes.Keys.Where(id => !present.Contains(id)).ToArray()) { var node = chatNodes[id]; projectNodes[node.Project].Children.Remove(node.Node); chatNodes.Remove(id); }
            // Project nodes whose root no longer appears in any group are dropped from both the
            // tree and the lookup.
            var obsolete = projectNodes.Keys.Where(path => !groups.Any(group => group.Root == path)).ToArray();
            foreach (var path in obsolete) { projectItems.Remove(projectNodes[path].Node); projectNodes.Remove(path); }
            if (currentSession is not null && chatNodes.TryGetValue(currentSession.Id, out var selected))
            {
                // Selection moves to the current chat only when forced, or when a project row (Tag
                // is a string) is not selected. This avoids taking focus away from a project the
                // user picked.
                if (forceChatSelection || sessionTree.SelectedItem is not TreeViewItem { Tag: string })
                {
                    sessionTree.SelectedItem = selected.Node;
                    selectedProjectRoot = selected.Project;
                }
            }
            // The force flag applies to one sync only.
            forceChatSelection = false;
            HighlightChatCards();
        }
        finally { updatingSessions = false; }
    }

    private static string StatusLabel(RunStatus status) => status == RunStatus.Waiting ? "Needs attention" : status.ToString();

    private Control RowWithMenu(Control content, string tip, params (string Title, Func<Task> Click)[] actions)
    {
        // Each call builds a separate menu, because the button popup and the row's context menu
        // each need their own instance.
        ContextMenu ContextMenu()
        {
            ContextMenu menu = new();
            foreach (var item in actions)
            {
                MenuItem menuItem = new() { Header = item.Title };
                menuItem.Click += async (_, _) => await item.Click();
                menu.Items.Add(menuItem);
            }
            return menu;
        }
        Button more = new() { Content = "⋯", Padding = new Thickness(6, 0), MinWidth = 0, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(more, tip);
        ContextMenu menu = ContextMenu();
        more.Click += (_, _) => { menu.PlacementTarget = more; menu.IsOpen = true; };
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 4, Background = Brushes.Transparent, Width = double.NaN, ContextMenu = ContextMenu() };
        row.Children.Add(content);
        Grid.SetColumn(more, 1);
        row.Children.Add(more);
        return row;
    }

    /// <summary>
    /// A chat counts as running when any active run key matches a run of that session.
    /// </summary>
    private bool ChatIsRunning(Guid id) => activeRuns.Keys.Any(key => runs.Any(run => run.Id == key && run.SessionId == id));

    private async Task DeleteChatAsync(Guid id)
    {
        var session = sessions.FirstOrDefault(item => item.Id == id);
        if (session is null) return;
        if (ChatIsRunning(id))
        {
            notice.Text = "Stop this chat's run before deleting it.";
            await ConfirmAsync("This chat is running", "Stop its run first, then delete the chat.", "OK", null, true);
            return;
        }
        if (!await ConfirmAsync($"Delete “{PreviewExcerpt(session.Title, 60)}”?", "This removes the chat, its messages, run history and logs from PELNOTRO. Your project files and the changes agents made stay as they are. This cannot be undone.", "Delete chat", null, true)) return;
        DeleteChats([session]);
    }

    private async Task RemoveProjectAsync(string root)
    {
        var chats = sessions.Where(item => ChatProjects.Root(item.Settings) == root).ToArray();
        if (chats.Length == 0) return;
        // Chats with an empty root are grouped as "Unassigned chats". Other roots show their last
        // folder name after trailing separators are trimmed.
        string name = root.Length == 0 ? "Unassigned chats" : Path.GetFileName(Path.TrimEndingDirectorySeparator(root));
        if (chats.Any(item => ChatIsRunning(item.Id)))
        {
            await ConfirmAsync("This project has a running chat", "Stop its runs first, then remove the project.", "OK", null, true);
            return;
        }
        string worktrees = chats.Any(item => item.Settings.WorktreeBranch.Length > 0) ? " Git worktrees and branches that PELNOTRO created are kept; remove them with Git if you no longer need them." : "";
        if (!await ConfirmAsync($"Remove {name} from PELNOTRO?", $"This deletes its {chats.Length} chat(s) with their run history and logs. The folder on disk and everything in it stays.{worktrees} This cannot be undone.", "Remove project", null, true)) return;
        DeleteChats(chats);
    }

    private void DeleteChats(ChatSession[] chats)
    {
        HashSet<Guid> ids = chats.Select(item => item.Id).ToHashSet();
        bool current = currentSession is not null && ids.Contains(currentSession.Id);
        // A deleted current chat is dropped without flushing, so its pending edits are not written
        // back. Any other current chat is flushed first.
        if (current) { currentSession = null; sessionDirty = false; }
        else FlushSession();
        foreach (var id in ids) store.DeleteSession(id);
        sessions.RemoveAll(item => ids.Contains(item.Id));
        // Runs without a session id are kept.
        runs.RemoveAll(run => run.SessionId is Guid id && ids.Contains(id));
        if (selectedProjectRoot is not null && !sessions.Any(item => ChatProjects.Root(item.Settings) == selectedProjectRoot))
            selectedProjectRoot = null;
        // At least one chat always remains, so the fallback selection below always finds a
        // session.
        if (sessions.Count == 0) sessions.Add(store.CreateSession(WorkflowSettings.Default));
        if (current)
        {
            forceChatSelection = true;
            // When the current chat was deleted, the most recently updated remaining chat becomes
            // current.
            SwitchSession(sessions.OrderByDescending(item => item.Updated).First().Id);
        }
        else RefreshSessionList();
    }

    private async Task AddProjectAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Add project", AllowMultiple = false });
        string? path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        FlushSession();
        // The new chat inherits the current settings but points at the chosen folder. The source
        // project and the worktree branch are cleared.
        var source = Settings() with { Project = WorkflowEngine.ProjectKey(path), SourceProject = "", WorktreeBranch = "" };
        var session = store.CreateSession(source);
        sessions.Insert(0, session);
        forceChatSelection = true;
        SwitchSession(session.Id);
    }
}
