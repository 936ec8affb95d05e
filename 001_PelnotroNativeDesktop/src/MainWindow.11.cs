/*
 * Builds parts of the main window's interface: icon buttons, an initials chip for the logged-in
 * user, the banner frame, agent badges, sidebar entries, status colours, the update notice, the
 * sign-in form and the stage details pane. Sidebar icons are stored in navIcons as they are made,
 * so other code can find each page's icon. AutoCheckConnectionsAsync runs the registered
 * connection checks at most once a minute. The sign-in form shares registerMode and the
 * window-lifetime token with the window and hands submitting to a SignInState. The stage pane ties
 * stageTree, stageLog and followStage together and switches between a side-by-side and a stacked
 * layout by width.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Pelnotro.Native;
using SkiaSharp;
using Path = Avalonia.Controls.Shapes.Path;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Starts from the plain captioned button, then replaces its content with an icon plus caption
    /// row. A primary button gets a dark icon and the "primary" class; any other button gets a
    /// white icon. The icon name must be a key of UiIcons.
    /// </summary>
    private Button IconButton(string caption, string icon, Func<Task> action, bool primary = false)
    {
        var b = Button(caption, action);
        var color = primary ? Brush.Parse("#15120D") : Brushes.White;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(LineIcon(UiIcons[icon], color, 16));
        panel.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center });
        b.Content = panel;
        if (primary) { b.Classes.Add("primary"); }
        return b;
    }

    private Control AvatarChip()
    {
        var name = Environment.UserName;
        // Uses the first two characters of the login name in upper case, e.g. "dev" gives "DE". A
        // one-character name is used whole, and an empty name leaves the chip blank.
        var initials = name.Length >= 2 ? name[..2].ToUpperInvariant() : name.ToUpperInvariant();
        var chip = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = Brush.Parse("#1D2B39"), BorderBrush = Brush.Parse("#3B5063"), BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = initials, FontSize = 12, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // The chip shows only the initials, so the tooltip carries the full login name.
        ToolTip.SetTip(chip, $"{name} · local workspace");
        return chip;
    }

    /// <summary>
    /// Puts the caller's content in a star column that takes the free width, and a 66×66 lock badge
    /// in an auto column on the right. The grid is then wrapped by Frame.
    /// </summary>
    private Border BannerFrame(Control inner)
    {
        var mark = new Border
        {
            Width = 66,
            Height = 66,
            CornerRadius = new CornerRadius(16),
            Background = GoldFill(Color.Parse("#E6C48C"), Color.Parse("#A9792F")),
            VerticalAlignment = VerticalAlignment.Center,
            Child = LineIcon(UiIcons["lock"], Brush.Parse("#1B140B"), 32)
        };
        // The child was set in the initializer just above, so the null-forgiving access holds;
        // this centres the lock inside the square.
        mark.Child!.HorizontalAlignment = HorizontalAlignment.Center;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 18 };
        grid.Children.Add(inner);
        Grid.SetColumn(mark, 1);
        grid.Children.Add(mark);
        return Frame(grid);
    }

    private static Control AgentMark(Agent agent, double size)
    {
        // Picks the path data, the stroke colour and whether to fill with a gradient. Any agent
        // not listed falls to the last arm, which is the only one with gradient set.
        var (data, color, gradient) = agent switch
        {
            Agent.Codex => ("M12 3l7.8 4.5v9L12 21l-7.8-4.5v-9zM12 8l4 2.3v4.6L12 17l-4-2.3v-4.6zM12 3v5M19.8 7.5L16 10.3M19.8 16.5L16 14.9M12 21v-4M4.2 16.5L8 14.9M4.2 7.5L8 10.3", "#53D1A8", false),
            Agent.Antigravity => ("M12 3v18M3 12h18M5.6 5.6l12.8 12.8M18.4 5.6L5.6 18.4M12 3M8.2 3.9l7.6 16.2M15.8 3.9L8.2 20.1M3.9 8.2l16.2 7.6M3.9 15.8l16.2-7.6", "#E08A5F", false),
            Agent.Claude => ("M4 19.5L12 4.5l8 15M8.3 14.5h7.4M3 20.5C8 17 16 17 21 20.5", "#8FA8FF", false),
            Agent.Kilo => ("M7 4.5v15M17.5 4.5L9 12l8.5 7.5", "#F2C94C", false),
            _ => ("M12 2.5c.7 5.2 4.3 8.8 9.5 9.5-5.2.7-8.8 4.3-9.5 9.5-.7-5.2-4.3-8.8-9.5-9.5 5.2-.7 8.8-4.3 9.5-9.5z", "#6EA2FF", true)
        };
        // The glyph is 62% of the badge, e.g. size 40 gives a 24.8 px icon.
        var icon = LineIcon(data, Brush.Parse(color), size * 0.62);
        if (gradient)
        {
            // Only the default mark gets this diagonal fill, from the top-left to the bottom-right
            // corner of the icon's bounds.
            icon.Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#7FB2FF"), 0), new GradientStop(Color.Parse("#B28CFF"), 1) }
            };
        }
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        // The corner radius scales with the badge: 26% of size, so 40 gives 10.4.
        var mark = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26),
            Background = Brush.Parse("#16222E"), BorderBrush = Brush.Parse("#33475A"), BorderThickness = new Thickness(1),
            Child = icon, VerticalAlignment = VerticalAlignment.Center
        };
        return mark;
    }

    private Path SidebarIcon(string page)
    {
        var iconPath = new Path
        {
            Data = Geometry.Parse(IconPaths[page]),
            Stroke = Muted,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Stores the path under its page name, so a later call for the same page replaces the
        // earlier entry.
        navIcons[page] = iconPath;
        return iconPath;
    }

    private Control SidebarLabel(string page)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11 };
        panel.Children.Add(SidebarIcon(page));
        panel.Children.Add(new TextBlock { Text = page, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// A null status, and any status not listed here, uses the Muted brush.
    /// </summary>
    private static IBrush StatusBrush(RunStatus? status) => status switch
    {
        RunStatus.Completed => Brush.Parse("#7FCF9A"),
        RunStatus.Running => Accent,
        RunStatus.Cancelled or RunStatus.Interrupted => Brush.Parse("#E3C26B"),
        _ => Muted
    };

    private void MarkUpdateAvailable(string version)
    {
        // Replaces the version text, its colour and its tooltip together. Nothing here restores
        // the plain label.
        versionLabel.Text = $"PELNOTRO {CurrentVersion} · update {version} available";
        versionLabel.Foreground = Accent;
        ToolTip.SetTip(versionLabel, "Open Connections → Updates to download it.");
    }

    private async Task AutoCheckConnectionsAsync()
    {
        // Returns at once while a round is still running, or within 60 seconds of the last
        // completed round.
        if (checkingConnections || DateTimeOffset.Now - lastConnectionCheck < TimeSpan.FromSeconds(60)) { return; }
        checkingConnections = true;
        try
        {
            // Iterates over a copy, so checks added or removed while an await is pending do not
            // disturb the loop.
            foreach (var check in connectionChecks.ToArray())
            {
                await check();
            }
            // The time is recorded only when every check finishes without throwing. After a
            // failure, finally still clears the flag but keeps the old time, so the next call runs
            // the checks again.
            lastConnectionCheck = DateTimeOffset.Now;
        }
        finally
        {
            checkingConnections = false;
        }
    }

    private Control SignInForm(string message)
    {
        var cloud = engine.Cloud;
        // Both fields start from signInEmail and signInName, so text entered earlier reappears
        // when the form is rebuilt.
        var email = new TextBox { Text = signInEmail, PlaceholderText = "you@example.com", MaxLength = 320 };
        var name = new TextBox { Text = signInName, PlaceholderText = "Your name", MaxLength = 80 };
        var terms = new CheckBox
        {
            Content = new TextBlock { Text = "I agree to the PELNOTRO terms of use and privacy policy.", TextWrapping = TextWrapping.Wrap, FontSize = 12 }
        };
        var server = new TextBox { Text = cloud.BaseUrl, MaxLength = 200 };
        var status = Text(message, 12, Accent);
        var connection = Text("● Contacting the PELNOTRO server…", 12, Muted);
        var nameField = Stack(4, Text("Name", 12, Muted), name);
        var signInTab = new Button { Content = "Sign in", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        var registerTab = new Button { Content = "Create account", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        var submit = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(12, 11) };
        submit.Classes.Add("primary");
        // Open until the server's status says otherwise (CheckConnectionAsync).
        var registrationOpen = true;
        var codeText = new TextBlock { FontSize = 34, FontWeight = FontWeight.Bold, Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Center, LetterSpacing = 4 };
        var waitingText = Text("", 13);
        var useDifferentEmail = new Button { Content = "Use a different e-mail" };
        var resend = new Button { Content = "Send a new e-mail" };
        var waiting = Stack(10,
            Text("Check your e-mail", 18, Accent),
            waitingText,
            codeText,
            Text("Open the link in the e-mail and select Confirm. Check that the page shows this same code. PELNOTRO continues by itself.", 12, Muted),
            Text("No link? Check spam. If this address has no account yet, the e-mail says so: go back and choose Create account. At most 5 e-mails are sent per address every 15 minutes.", 11, Muted),
            Row(useDifferentEmail, resend));
        // Starts hidden so that only the form shows until an attempt is under way.
        waiting.IsVisible = false;
        var tabs = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        tabs.Children.Add(signInTab);
        Grid.SetColumn(registerTab, 1);
        tabs.Children.Add(registerTab);
        var form = Stack(10,
            tabs, nameField,
            Stack(4, Text("E-mail", 12, Muted), email),
            terms,
            submit);
        signInTab.Click += (_, __) => { registerMode = false; UpdateMode(registerMode); };
        registerTab.Click += (_, __) => { registerMode = true; UpdateMode(registerMode); };
        // The name and terms fields appear only in register mode. When the server reports
        // registration closed, register mode shows "Registration is closed" with submit disabled,
        // while sign-in stays enabled. The tab for the current mode gets the primary class.
        void UpdateMode(bool register)
        {
            nameField.IsVisible = register;
            terms.IsVisible = register;
            submit.Content = registrationOpen ? (register ? "Create account" : "Sign in") : "Registration is closed";
            submit.IsEnabled = registrationOpen || !register;
            signInTab.Classes.Set("primary", !register);
            registerTab.Classes.Set("primary", register);
        }
        // registerMode is a window field, so a rebuilt form opens in the mode last chosen.
        UpdateMode(registerMode);
        // The submit half of this form is SignInState, which signs in through cloud.SignInAsync.
        var signIn = new SignInState
        {
            owner = this, cloud = cloud, email = email, name = name, terms = terms, server = server, status = status,
            submit = submit, waitingText = waitingText, codeText = codeText, waiting = waiting, form = form, render = UpdateMode
        };
        submit.Click += async (_, _) => await signIn.SubmitAsync();
        // Cancelling the attempt in flight brings the form back; with restart set, SubmitAsync
        // starts a new attempt at once, which sends a new e-mail.
        useDifferentEmail.Click += (_, _) => pelnotroSignIn?.Cancel();
        resend.Click += (_, _) => { signIn.restart = true; pelnotroSignIn?.Cancel(); };
        void SubmitOnEnter(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Pressing Enter raises Click only while submit is enabled, so it cannot get past a
            // closed registration.
            if (e.Key == Avalonia.Input.Key.Enter && submit.IsEnabled) { submit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent)); }
        }
        email.KeyDown += SubmitOnEnter;
        name.KeyDown += SubmitOnEnter;
        async Task CheckConnectionAsync()
        {
            connection.Text = "Checking…";
            // Starts as the trimmed typed text, so a failure message names what the user entered.
            var answered = (server.Text ?? "").Trim();
            // A server is real when it answers its status request; that answer also says whether
            // it takes new accounts.
            async Task<bool> CheckProductAsync(string address)
            {
                // Only these two exception kinds count as "not a server"; any other error leaves
                // this method and CheckConnectionAsync.
                try { registrationOpen = (await cloud.Client(address).StatusAsync(windowLifetime.Token)).RegistrationOpen; }
                catch (Exception error) when (error is InvalidOperationException or OperationCanceledException) { return false; }
                answered = address;
                // Redraws the form, because the answer may have opened or closed registration.
                UpdateMode(registerMode);
                return true;
            }
            var real = false;
            // Tries the entered server first, then falls back to the default server. The second
            // check is skipped when both are the same address, or when the typed one is unusable.
            // The message names the server that answered, else the typed address.
            try
            {
                // Normalize throwing ArgumentException skips both checks, leaving real false.
                var address = PelnotroCloudClient.Normalize(server.Text ?? "");
                // Short-circuits: if the typed address answers, the default server is not
                // contacted.
                real = await CheckProductAsync(address)
                    || (address != PelnotroCloudClient.DefaultBaseUrl && await CheckProductAsync(PelnotroCloudClient.DefaultBaseUrl));
            }
            catch (ArgumentException) { }
            connection.Text = real ? $"● Real PELNOTRO server at {answered} — ready to sign in" : $"✗ {answered} is not a real PELNOTRO server.";
            connection.Foreground = real ? Brush.Parse("#7FCF9A") : Brush.Parse("#E29A9A");
        }
        var advanced = new Expander
        {
            Header = Text("Server and browser", 12, Muted),
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = Stack(6,
                Text("PELNOTRO server address (https)", 12, Muted), server,
                Row(Button("Check connection", CheckConnectionAsync)),
                Text("Open website links in", 12, Muted),
                BrowserPicker())
        };
        // Runs the check without awaiting it when the form is built, so the connection line
        // updates without a button press.
        _ = CheckConnectionAsync();
        // Each web link gets its own SignInPage that shares this form's sign-in state.
        Control BuyLink(string caption, string path) => Button(caption, new SignInPage { path = path, signIn = signIn }.OpenAsync);
        return Stack(10, connection, form, waiting, status,
            Row(BuyLink("Plans and account on the web", "/account"), BuyLink("Create account on the web", "/register")), advanced);
    }

    private Control BuildStageDetails()
    {
        stageTree.ItemsSource = stageNodes;
        stageTree.ItemTemplate = new Avalonia.Controls.Templates.FuncTreeDataTemplate<StageNode>((node, _) =>
        {
            // Nodes of kind "Stage" are drawn in the accent colour and all others muted. Titles
            // are capped at two lines with an ellipsis and follow changes to Title through the
            // binding.
            var line = Text("", 12, (node?.Kind == "Stage") ? Accent : Muted);
            line.MaxLines = 2;
            line.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            line.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("Title"));
            return line;
        }, node => node.Children);
        stageTree.SelectionChanged += (_, _) =>
        {
            if (stageTree.SelectedItem is StageNode selected)
            {
                // A selection made by the user, rather than one made by code while
                // changingStageSelection is set, turns following off, so refreshes do not pull the
                // view away. Either way, the log shows the selected node's detail.
                if (!changingStageSelection) { followStage.IsChecked = false; }
                stageLog.Text = selected.Detail;
            }
        };
        // Turning follow back on refreshes at once instead of waiting for the next update.
        followStage.IsCheckedChanged += (_, _) => { if (followStage.IsChecked == true) { RefreshStageDetails(); } };
        var details = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 6 };
        var actions = Row(followStage,
            Button("Copy", async () => { if (Clipboard is not null) { await Clipboard.SetTextAsync(stageLog.Text ?? ""); } }),
            Button("Save", ExportStageLogAsync),
            Button("Full log", OpenFullStageLogAsync));
        // Shrinks padding and font on every button in the action row so the row fits above the
        // log.
        foreach (var b in actions.Children.OfType<Button>())
        {
            b.Padding = new Thickness(8, 6);
            b.FontSize = 12;
        }
        details.Children.Add(actions);
        Grid.SetRow(stageLog, 1);
        details.Children.Add(stageLog);
        // Wide layout: a 230 px tree, a 6 px splitter column, and details taking the rest.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("230,6,*"),
            RowDefinitions = new RowDefinitions("*"),
            ColumnSpacing = 6,
            ClipToBounds = true
        };
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = Brush.Parse("#253342") };
        layout.Children.Add(stageTree);
        Grid.SetColumn(splitter, 1);
        layout.Children.Add(splitter);
        Grid.SetColumn(details, 2);
        layout.Children.Add(details);
        var stacked = false;
        layout.SizeChanged += (_, _) =>
        {
            // Layout is rebuilt only when the width crosses 550 px; stacked remembers the current
            // mode. For example, shrinking from 600 to 500 px stacks the panes: the tree in row 0
            // at 40%, the splitter in row 1, and details in row 2 at 60%. New definitions drop any
            // size the user set with the splitter.
            var narrow = layout.Bounds.Width < 550;
            if (narrow == stacked) { return; }
            stacked = narrow;
            // stageTree keeps row 0 and column 0 in both layouts, so only the splitter and the
            // details move.
            layout.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "230,6,*");
            layout.RowDefinitions = new RowDefinitions(narrow ? "0.4*,6,0.6*" : "*");
            splitter.ResizeDirection = narrow ? GridResizeDirection.Rows : GridResizeDirection.Columns;
            Grid.SetColumn(splitter, narrow ? 0 : 1);
            Grid.SetRow(splitter, narrow ? 1 : 0);
            Grid.SetColumn(details, narrow ? 0 : 2);
            Grid.SetRow(details, narrow ? 2 : 0);
        };
        return layout;
    }
}
