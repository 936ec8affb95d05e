/*
 * Builds the main window's account card, the tracker connection form and list, the linked-item bar
 * and the import-from-tracker dialog, all as Avalonia controls made in code. Each view is rebuilt
 * whole rather than updated: RenderPelnotroAccount replaces both account hosts, RenderTrackers
 * replaces the tracker list, and RefreshTrackerBar clears and refills the bar from currentSession.
 * The preferred browser is stored under the "browser" preference, with an empty value meaning the
 * system default. Modal dialogs return their result through ShowDialog, and the caller applies it
 * only after the await. The tracker form and item picker keep their logic in helper objects that
 * receive this window and the controls as fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Pelnotro.Native;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    // --- Preferred browser ---
    private string PreferredBrowser
    {
        get
        {
            // A missing or empty stored value both mean "default". The picker saves "default" as
            // an empty string, so the two round-trip.
            var saved = store.ReadPreference("browser");
            return string.IsNullOrEmpty(saved) ? "default" : saved;
        }
    }
    /// <summary>
    /// The preference is read on every call, so a change in the picker applies to the next page
    /// opened without rebuilding anything.
    /// </summary>
    private void OpenInBrowser(string url) => BrowserLauncher.Open(url, PreferredBrowser);

    private ComboBox BrowserPicker()
    {
        var installed = BrowserLauncher.Detect();
        var choices = installed.Select(item => new BrowserChoice(item.Id, item.Name)).ToArray();
        // Preselects the entry whose Id matches the stored preference. If the saved browser is no
        // longer detected, it falls back to the first detected entry.
        var picker = new ComboBox { ItemsSource = choices, MinWidth = 220, SelectedItem = choices.FirstOrDefault(choice => choice.Id == PreferredBrowser) ?? choices[0] };
        // Changing the choice only records the preference -- nothing opens until a page is.
        picker.SelectionChanged += (_, _) =>
        {
            // Writes only when the chosen Id differs from the stored one, so choosing the current
            // entry again saves nothing.
            if (picker.SelectedItem is BrowserChoice choice && choice.Id != PreferredBrowser)
                store.SavePreference("browser", choice.Id == "default" ? "" : choice.Id);
        };
        ToolTip.SetTip(picker, "Sign-in and token pages open in this browser. PELNOTRO never reads its cookies, passwords or profile.");
        return picker;
    }

    // Typed confirmation for destructive account actions.
    private async Task<bool> ConfirmAsync(string title, string message, string confirm, string? typeToConfirm = null, bool destructive = true)
    {
        var dialog = new Window { Title = title, Width = 560, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // The text box is shown only when a phrase must be typed. Without one, the dialog is a
        // plain confirm or cancel choice.
        var typed = new TextBox { PlaceholderText = typeToConfirm ?? "", IsVisible = typeToConfirm != null };
        // With no phrase required, the confirm button starts enabled. Otherwise it stays disabled
        // until the typed text matches.
        var ok = new Button { Content = confirm, IsEnabled = typeToConfirm == null };
        if (destructive) { ok.Background = Brush.Parse("#8E3A3E"); ok.Foreground = Brushes.White; }
        else ok.Classes.Add("primary");
        typed.TextChanged += (_, _) => ok.IsEnabled = string.Equals((typed.Text ?? "").Trim(), typeToConfirm, StringComparison.OrdinalIgnoreCase);
        ok.Click += (_, _) => dialog.Close(true);
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close(false);
        var body = Stack(12, Text(title, 16, Accent), Text(message, 13, Muted));
        if (typeToConfirm != null) body.Children.Add(Stack(4, Text("Type " + typeToConfirm + " to confirm", 12, Muted), typed));
        body.Children.Add(Row(cancel, ok));
        body.Margin = new Thickness(18);
        dialog.Content = body;
        // The dialog is modal to this window, and the awaited bool is the value passed to Close by
        // the two buttons.
        return await dialog.ShowDialog<bool>(this);
    }

    private void RenderPelnotroAccount(string message = "")
    {
        // AccountBody is called twice because an Avalonia control can have only one visual parent.
        // The card and the gate each need their own instance.
        pelnotroAccountCard.Content = AccountBody(message);
        // The gate shows the sign-in form instead of the account details while signed out.
        // ApplyAccess runs only after both hosts have been replaced.
        gateAccount.Content = engine.Cloud.SignedIn ? AccountBody(message) : SignInForm(message);
        ApplyAccess();
    }

    private Control AccountBody(string message)
    {
        var cloud = engine.Cloud;
        var info = Text(message, 12, Accent);
        if (cloud.SignedIn && cloud.Account is { } account)
        {
            // Upper-cases the first letter of the plan. "pro" becomes "Pro", and an empty plan
            // becomes "F" through the 'f' default.
            var plan = char.ToUpperInvariant(account.Plan.FirstOrDefault('f')) + (account.Plan.Length > 1 ? account.Plan[1..] : "");
            // The name is shown before the e-mail only when it is non-empty. The "until …, then
            // Free" suffix appears only when PlanEndsAt parses as a date, and only the host part
            // of BaseUrl is shown.
            var lines = Stack(4,
                Text(account.Name.Length > 0 ? account.Name + " · " + account.Email : account.Email, 15),
                Text("Plan: " + plan + (account.PlanEndsAt is { Length: > 0 } end && DateTimeOffset.TryParse(end, out var endDate) ? " until " + endDate.LocalDateTime.ToString("d") + ", then Free" : "")
                    + " · Devices " + account.DevicesActive + " of " + account.DevicesLimit + " · " + new Uri(account.BaseUrl).Host, 12, Muted),
                Text(cloud.Access().Message + (account.CheckedAt is { } at ? " · checked " + Ago(at) : ""), 11, Muted));
            // Each action re-renders the account with a message. Refresh ignores cancellation from
            // windowLifetime and shows an InvalidOperationException's text in the card instead.
            return Stack(10, lines,
                Row(IconButton("Refresh", "refresh", async () => { try { await cloud.RefreshAsync(windowLifetime.Token); RenderPelnotroAccount("Account refreshed."); } catch (OperationCanceledException) { /* window closed */ } catch (InvalidOperationException errorField) { RenderPelnotroAccount(errorField.Message); } }, false),
                    IconButton("Manage on zalvenia.com", "external", () => { OpenInBrowser(account.BaseUrl + "/account"); return Task.CompletedTask; }, false),
                    Button("Sign out", SignOutAsync),
                    Button("Delete account…", async () =>
                    {
                        // Typed confirmation with the account's e-mail.
                        if (!await ConfirmAsync("Delete your PELNOTRO account permanently?", "This deletes the zalvenia.com account " + account.Email + ": your plan access, invite redemptions and every connected device. It cannot be undone. Cancel a paid subscription in Manage billing first. Chats, runs and tracker connections on this computer are kept.", "Delete account", account.Email)) return;
                        // This runs only after the user typed the account e-mail. A
                        // PelnotroCloudException leaves the account in place and shows its
                        // message.
                        try { await cloud.DeleteAccountAsync(account.Email, windowLifetime.Token); RenderPelnotroAccount("Your PELNOTRO account was deleted and this computer is signed out."); }
                        catch (PelnotroCloudException errorField) { RenderPelnotroAccount(errorField.Message); }
                    })),
                info);
        }
        // The message is still shown when signed out, so an error or the delete confirmation stays
        // visible.
        return Stack(8, Text("Not signed in.", 13, Muted), info);
    }

    // Names the selected stage.
    private async Task RenameStageAsync()
    {
        var index = stageList.SelectedIndex;
        // Returns without a dialog when nothing is selected or the selection is out of range.
        if (index < 0 || index >= stages.Count) return;
        var dialog = new Window { Title = "Rename stage", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var box = new TextBox { Text = stages[index].Name, MaxLength = 100 };
        var warning = Text("", 12, Brush.Parse("#ED8D8E"));
        var save = new Button { Content = "Save name" };
        save.Classes.Add("primary");
        save.Click += (_, _) =>
        {
            var name = (box.Text ?? "").Trim();
            // A blank or whitespace-only name keeps the dialog open and shows a warning instead of
            // closing.
            if (name.Length == 0) { warning.Text = "Give the stage a name."; return; }
            dialog.Close(name);
        };
        // Enter raises the same Click event, so keyboard saves pass through the same empty-name
        // check.
        box.KeyDown += (_, key) => { if (key.Key == Key.Return) save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close(null);
        var body = Stack(10, Text("Name stage " + (index + 1) + " (" + stages[index].Role + " · " + stages[index].Agent + ")", 15, Accent), box, warning, Row(save, cancel));
        body.Margin = new Thickness(18);
        dialog.Content = body;
        // Selecting the prefilled name on open lets typing replace it at once.
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        var result = await dialog.ShowDialog<string?>(this);
        // A null result means Cancel. The index is checked again because the stage list may have
        // shrunk while the dialog was open.
        if (result == null || index >= stages.Count) return;
        // Stages are records, so the name is changed by replacing the element with a copy, and the
        // session is marked dirty for saving.
        stages[index] = stages[index] with { Name = result };
        sessionDirty = true;
        RefreshStages(index);
    }

    /// <summary>Account settings card with the sign-in state and account actions.</summary>
    private Control BuildPelnotroAccount()
    {
        // Fills pelnotroAccountCard before it is placed in the frame, so the card is never shown
        // empty.
        RenderPelnotroAccount();
        return Frame(Stack(10,
            Row(LineIcon(UiIcons["user"], Accent, 22), Text("  PELNOTRO account", 18, Accent)),
            Text("Sign in to zalvenia.com to use your plan on this computer and to connect trackers through your browser. No password: PELNOTRO e-mails you a confirmation link.", 12, Muted),
            pelnotroAccountCard));
    }

    private Control BuildTrackers()
    {
        // Offers every TrackerKind value, with the first one selected.
        var kind = new ComboBox { ItemsSource = Enum.GetValues<TrackerKind>().Select(item => new KindChoice(item)).ToArray(), SelectedIndex = 0, MinWidth = 200 };
        // Index 0 is browser sign-in and index 1 is an API token. The order matters to any code
        // that reads SelectedIndex.
        var method = new ComboBox { ItemsSource = new[] { "Browser sign-in (through your PELNOTRO account)", "API token" }, SelectedIndex = 0, MinWidth = 280 };
        var name = new TextBox { PlaceholderText = "Connection name, e.g. Acme Jira", MaxLength = 60 };
        var site = new TextBox { PlaceholderText = "https://acme.atlassian.net", MaxLength = 300 };
        var mail = new TextBox { PlaceholderText = "Atlassian account e-mail (Jira Cloud)", MaxLength = 320 };
        var apiKey = new TextBox { PlaceholderText = "Trello Power-Up API key", MaxLength = 128 };
        var token = new TextBox { PlaceholderText = "API token", PasswordChar = '•', MaxLength = 4096 };
        var siteLabel = Text("", 12, Muted);
        var hint = Text("", 11, Muted);
        var status = Text("", 12, Accent);
        var tokenFields = Stack(6, siteLabel, site, mail, apiKey, token);

        // The form's logic is TrackerConnectDialog, which connects through TrackerService.
        var connect = new TrackerConnectDialog
        {
            owner = this, kind = kind, method = method, name = name, site = site, siteLabel = siteLabel, mail = mail,
            apiKey = apiKey, token = token, hint = hint, status = status, tokenFields = tokenFields
        };
        kind.SelectionChanged += connect.OnKindChanged;
        method.SelectionChanged += connect.OnMethodChanged;
        // Runs once by hand so the token fields and hints match the initial selections before any
        // change event has fired.
        connect.UpdateFields();
        // Fills trackerList before it is added to the returned stack.
        RenderTrackers();

        var add = Button("Connect tracker", connect.ConnectAsync);
        add.Classes.Add("primary");
        // Cancelling abandons the browser sign-in that is still waiting.
        var cancel = Button("Cancel", connect.CancelAsync);
        var reveal = IconButton("Open token page", "external", connect.OpenTokenPageAsync, false);
        return Stack(10,
            Text("Connect Jira, Trello, GitHub Issues or GitLab Issues. Start a chat from an issue or card, post the run summary back, and optionally give Codex or Claude stages tracker tools.", 12, Muted),
            trackerList, Text("ADD A TRACKER", 11, Muted),
            Row(kind, method), name, tokenFields, hint,
            Row(Text("Open pages in", 12, Muted), BrowserPicker()),
            Row(add, cancel, reveal), status);
    }

    private void RenderTrackers()
    {
        var connections = engine.Trackers.Connections;
        // With no connections, the list shows a single line of text instead of rows.
        if (connections.Length == 0) { trackerList.Content = Text("No trackers connected yet.", 12, Muted); return; }
        var rows = Stack(6);
        foreach (var connection in connections)
        {
            var result = Text("", 11, Muted);
            var entry = new TrackerConnectionRow { connection = connection, owner = this };
            // Each row gets its own helper objects bound to its connection, and Test writes its
            // outcome into that row's result text.
            var check = new TrackerConnectionCheck { result = result, row = entry };
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10,
                Children = { Stack(2, Text(connection.Title + " · " + Trackers.Label(connection.Kind), 14), Text((connection.Account.Length > 0 ? connection.Account + " · " : "") + (connection.Auth == TrackerAuth.Browser ? "browser sign-in" : "API token") + (connection.BaseUrl.Length > 0 ? " · " + connection.BaseUrl : ""), 11, Muted), result) },
            };
            var buttons = Row(
                Button("Test", check.CheckAsync),
                IconButton("Remove", "remove", entry.RemoveAsync, false));
            // Buttons go in the Auto column, and the details stack fills the star column.
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);
            rows.Children.Add(new Border { Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(8), Background = Brush.Parse("#101821"),
                Child = row });
        }
        trackerList.Content = rows;
    }

    private void RefreshTrackerBar()
    {
        trackerBar.Children.Clear();
        // Clearing first and hiding when there is no session or link keeps stale pills and buttons
        // from a previous chat off screen.
        if (currentSession?.Tracker is not { } link) { trackerBar.IsVisible = false; return; }
        // The lookup is null when the linked connection has since been removed. The link itself
        // stays on the session.
        var connection = engine.Trackers.Connections.FirstOrDefault(item => item.Id == link.Connection);
        // A pill rather than a flat label for the linked item, coloured like the
        // rest of the app's status colours instead of an unstyled line of words.
        trackerBar.Children.Add(new Border
        {
            Padding = new Thickness(10, 4), CornerRadius = new CornerRadius(10),
            Background = Brush.Parse("#1A2430"), BorderBrush = Brush.Parse("#3A4B5E"), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 6),
            Child = Text("Linked: " + link.Key + " · " + PreviewExcerpt(link.Title, 80) + (connection == null ? "  (connection removed)" : ""), 12, Accent),
        });
        // Gone connections cannot post, but opening and unlinking the item still work.
        foreach (var control in new[]
        {
            Button("Open", () => { OpenInBrowser(link.Url); return Task.CompletedTask; }),
            Button("Post update…", UpdateLinkedItemAsync),
            Button("Unlink", () => { if (currentSession != null) { currentSession = currentSession with { Tracker = null }; FlushSession(); RefreshTrackerBar(); } return Task.CompletedTask; }),
        })
        {
            // With the connection gone, only the buttons labelled "Unlink" and "Open" stay
            // enabled. Because the match is on the button text, renaming either label would
            // disable it here.
            control.IsEnabled = connection != null || (control as Button)?.Content as string is "Unlink" or "Open";
            control.Margin = new Thickness(0, 0, 8, 6);
            trackerBar.Children.Add(control);
        }
        trackerBar.IsVisible = true;
    }

    private async Task ImportFromTrackerAsync()
    {
        if (currentSession == null) return;
        var connections = engine.Trackers.Connections;
        // Without any connection, the dialog is not shown. The user is sent to Workflows with a
        // notice.
        if (connections.Length == 0) { Navigate("Workflows"); workflowNotice.Text = "Connect Jira, Trello, GitHub or GitLab under Work trackers at the bottom of this page first."; return; }
        var dialog = new Window { Title = "Start from a tracker item", Width = 860, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // SelectedIndex 0 is valid because the empty case returned above.
        var source = new ComboBox { ItemsSource = connections.Select(item => new TrackerChoice(item.Id, item.Title + " · " + Trackers.Label(item.Kind))).ToArray(), SelectedIndex = 0, MinWidth = 260 };
        var query = new TextBox { PlaceholderText = "Search text, issue key (ABC-123, owner/repo#12) or a link. Empty: open items assigned to you", MinWidth = 420 };
        var results = new ListBox { Height = 220 };
        var preview = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 170, AcceptsReturn = true };
        var status = Text("", 12, Muted);
        // The dialog's logic is TrackerItemPicker, which searches and reads through the
        // connection's client.
        var picker = new TrackerItemPicker { owner = this, source = source, query = query, results = results, preview = preview, status = status, dialog = dialog };
        results.SelectionChanged += picker.OnResultSelected;
        query.KeyDown += picker.OnQueryKeyDown;
        source.SelectionChanged += picker.OnSourceChanged;
        var use = new Button { Content = "Use as task" };
        use.Classes.Add("primary");
        use.Click += picker.OnChooseClick;
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += picker.OnCancelClick;
        var body = Stack(10, Text("Start from a tracker item", 17, Accent),
            Row(source, query, Button("Search", picker.SearchAsync)), results, preview, status, Row(use, cancel));
        body.Margin = new Thickness(16);
        dialog.Content = new ScrollViewer { Content = body };
        dialog.Opened += picker.OnOpened;
        // The task is changed only if the dialog returned true, the picker recorded an item and a
        // session still exists after the await.
        if (!await dialog.ShowDialog<bool>(this) || picker.chosen is not { } chosen || currentSession == null) return;
        // The connection Id is read from the source selection at close time, so it comes from the
        // source chosen last.
        var connectionId = ((TrackerChoice)source.SelectedItem!).Id!.Value;
        // The description is cut to 12000 characters by AgentCli.Excerpt, and Trim drops blank
        // edges when the title or description is empty.
        var addition = $"{chosen.Title}\n\n{AgentCli.Excerpt(chosen.Description, 12000)}\n\nTracker item: {chosen.Key} ({chosen.Url})".Trim();
        var existing = (task.Text ?? "").Trim();
        // Existing task text is kept, and the item is appended after a blank line.
        task.Text = existing.Length == 0 ? addition : existing + "\n\n" + addition;
        currentSession = currentSession with { Tracker = new TrackerLink(connectionId, chosen.Key, chosen.Title, chosen.Url, chosen.Type) };
        // The chat title is replaced only while it is blank or still "New chat", so a title the
        // user typed is kept.
        if (string.IsNullOrWhiteSpace(chatTitle.Text) || chatTitle.Text == "New chat")
            chatTitle.Text = PreviewExcerpt(chosen.Key + " " + chosen.Title, 110);
        // The session with its new tracker link is flushed before the bar is rebuilt from it.
        FlushSession();
        RefreshTrackerBar();
    }
}
