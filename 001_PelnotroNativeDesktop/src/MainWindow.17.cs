/*
 * Builds the window's cloud sign-in dialog and a file-review helper for workflow runs. In the
 * dialog, tabs switch between signing in and creating an account, a status probe of the typed
 * server decides whether account creation is allowed, and submitting hands the address to the
 * cloud engine, which e-mails a one-time link and reports a code that replaces the form until the
 * attempt succeeds, fails or is cancelled. The window fields registerMode, pelnotroSignIn and
 * signInEmail carry that state between the handlers. FileReview keeps a run's changed files,
 * filters them into clickable rows and renders the selected file's diff up to a line limit.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    private async void SignInWithPelnotroAsync()
    {
        var panel = new StackPanel { Spacing = 12 };
        var accent = Brush.Parse("#6FB6FF");
        var border = Brush.Parse("#2E4358");
        // Reset so every opening of the dialog starts in sign-in mode, whatever mode a previous
        // opening ended in.
        registerMode = false;
        // Declared with null! because PresentMode and the nested handlers capture these variables
        // before they are built; all of them are assigned before PresentMode first runs near the
        // end of the method.
        StackPanel nameField = null!, form = null!, waiting = null!;
        CheckBox terms = null!;
        Button signInTab = null!, registerTab = null!, submit = null!;
        TextBlock status = null!, waitingText = null!, codeText = null!;
        // Stays false until Connect gets a status report, so the create-account submit stays
        // disabled while the server is unknown or unreachable.
        bool registrationOpen = false;
        // Set only by "Use another address" just before it cancels, so Submit's catch can tell a
        // restart from a plain cancel.
        bool restart = false;
        // Brings every mode-dependent control in line with the chosen mode; it runs on a tab
        // click, after a status report and after each submit attempt, so it must stay callable at
        // any of those points.
        void PresentMode(bool register)
        {
            registerMode = register;
            nameField.IsVisible = terms.IsVisible = register;
            signInTab.Classes.Set("selected", !register);
            registerTab.Classes.Set("selected", register);
            signInTab.BorderBrush = register ? Brush.Parse("#2E4358") : Accent;
            registerTab.BorderBrush = register ? Accent : Brush.Parse("#2E4358");
            submit.Content = register ? "Create account · e-mail me a link" : "E-mail me a sign-in link";
            // Sign-in is always submittable; account creation only when the server reported
            // registration open, e.g. register=true with registrationOpen=false gives false.
            submit.IsEnabled = !register | registrationOpen;
            const string paused = "New accounts are paused at the moment. You can still sign in, or use an invite link on the website.";
            // The paused notice is cleared only when it is the current text, so an error or other
            // message shown in status survives a re-evaluation after Connect or Submit.
            if (register && !registrationOpen) { status.Text = paused; }
            else if (status.Text == paused) { status.Text = ""; }
        }
        var tabs = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10, RowSpacing = 10 };
        signInTab = PelnotroTab("Sign in"); signInTab.Classes.Add("selected");
        registerTab = PelnotroTab("Create account");
        // Status is cleared before switching so a message from the other mode does not linger.
        signInTab.Click += (_, _) => { status.Text = ""; PresentMode(false); };
        registerTab.Click += (_, _) => { status.Text = ""; PresentMode(true); };
        tabs.Children.Add(signInTab); tabs.Children.Add(registerTab);
        Grid.SetColumn(registerTab, 1);
        panel.Children.Add(tabs);
        status = new TextBlock { Foreground = Muted, TextWrapping = TextWrapping.Wrap };
        // Prefilled with the engine's current base address; Connect and the website links both
        // read whatever text it holds when they run.
        var server = new TextBox { Text = engine.Cloud.BaseUrl, Classes = { "rounded" }, Width = 480, Height = 46 };
        var connection = new TextBlock { Text = "● Checking the server…", Foreground = Muted, FontSize = 11, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var cloud = engine.Cloud;
        // Started once when the dialog opens; it normalizes the typed address, asks that server
        // for its status, and shows the outcome in the connection line.
        async Task Connect()
        {
            try
            {
                var baseUri = PelnotroCloudClient.Normalize(server.Text ?? "");
                // The host alone is shown in the connection messages.
                var host = new Uri(baseUri).Host;
                connection.Foreground = Muted; connection.Text = "● Contacting " + host + "…";
                // Tied to the window lifetime, so closing the window ends the request with
                // OperationCanceledException.
                var reported = await cloud.Client(baseUri).StatusAsync(windowLifetime.Token);
                registrationOpen = reported.RegistrationOpen;
                connection.Foreground = Brush.Parse("#7FCF9A");
                // A non-empty maintenance note is appended after the host, e.g. "● Connected to
                // host · note".
                connection.Text = "● Connected to " + host + (reported.Maintenance.Length > 0 ? " · " + reported.Maintenance : "");
                // Re-applied so the submit button reflects the registration flag just received.
                PresentMode(registerMode);
            }
            catch (OperationCanceledException) { connection.Text = "● The server did not answer in time."; connection.Foreground = Brush.Parse("#ED8D8E"); }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException) { connection.Text = "● " + error.Message; connection.Foreground = Brush.Parse("#ED8D8E"); }
        }
        var email = new TextBox { Watermark = "you@example.com", Classes = { "rounded" }, Width = 480, Height = 46 };
        var name = new TextBox { Watermark = "Your name", Classes = { "rounded" }, Width = 480, Height = 46 };
        terms = new CheckBox { Content = FieldText("I agree to the ", false), IsChecked = false, FontSize = 12, Foreground = Muted, Width = 480 };
        var aboutTerms = new Button { Content = FieldText("Read them", true), Classes = { "ghost" }, Padding = new Thickness(0), FontSize = 12 };
        BoundTo<string>(aboutTerms, "https://app.example/terms");
        var termsRow = Row(6, terms, aboutTerms); termsRow.Width = 480;
        // The name box and the terms row share one container, so PresentMode shows or hides both
        // with a single flag.
        nameField = Stack(12, FieldText("Your name", false), name, termsRow);
        nameField.Width = 480;
        panel.Children.Add(Stack(8, FieldText("The SqueakBusyq server", false), server, connection));
        panel.Children.Add(Stack(12, FieldText("Sign in with your e-mail address. We send a one-time link; there is no password to remember, and no phone number to share.", false, 17), FieldText("Your e-mail address"), email, nameField));
        submit = new Button { Content = "E-mail me a sign-in link", Classes = { "primary" }, Padding = new Thickness(22, 12), FontSize = 14 };
        var waitButton = new Button { Content = "Cancel", Classes = { "ghost" }, Padding = new Thickness(16, 10), FontSize = 13 };
        var againButton = new Button { Content = "Use another address", Classes = { "ghost" }, Padding = new Thickness(16, 10), FontSize = 13 };
        // restart must be set before Cancel, because cancelling makes Submit's catch run and read
        // the flag.
        void SignInAgain(object? _, RoutedEventArgs __) { restart = true; pelnotroSignIn?.Cancel(); }
        // The null-conditional makes Cancel a no-op when no attempt is pending.
        waitButton.Click += (_, _) => pelnotroSignIn?.Cancel();
        againButton.Click += SignInAgain;
        // Handed to SignInAsync as the callback for the confirmation code; posting to the UI
        // thread lets it be invoked from any thread, and it swaps the form for the waiting view.
        void DisplayCode(string code) => Dispatcher.UIThread.Post(() =>
        {
            form.IsVisible = false; waiting.IsVisible = true;
            status.Text = "Waiting for you to confirm…";
            waitingText.Text = "We sent a link to " + signInEmail + ".";
            codeText.Text = code;
        });
        async Task Submit()
        {
            // Linked to the window lifetime so closing the window also ends a pending sign-in; the
            // source is kept in pelnotroSignIn so the Cancel and "Use another address" buttons can stop
            // this attempt until it ends.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(windowLifetime.Token);
            // Published so the Cancel and "Use another address" buttons can reach this attempt; it
            // is cleared in finally before the source is disposed.
            pelnotroSignIn = attempt;
            // A null e-mail text becomes an empty string; surrounding spaces are trimmed.
            signInEmail = email.Text?.Trim() ?? "";
            // Disabled for the whole attempt; the Enter handler checks this flag, so a second
            // attempt cannot start while one is pending.
            submit.IsEnabled = false;
            try
            {
                // The name is sent only in create-account mode, and terms consent counts only when
                // that mode is active and the box is ticked.
                await cloud.SignInAsync(signInEmail, registerMode ? name.Text : null, registerMode && terms.IsChecked == true, CurrentVersion, DisplayCode, attempt.Token);
                var signedInPanel = new StackPanel { Width = 420, Spacing = 14, Children =
                {
                    new TextBlock { Text = "Signed in", FontSize = 22, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center },
                    new Border { Width = 56, Height = 56, Background = Brush.Parse("#12251E"), BorderBrush = Brush.Parse("#01D9AA"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(28), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                        Child = new TextBlock { Text = "!", FontSize = 28, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#01D9AA"),
                            TextAlignment = TextAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center } },
                    new TextBlock { Text = "You're all set. We've sent a copy of your recovery key to " + (email.Text?.Trim() ?? ""),
                        FontSize = 13, Foreground = Muted, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
                }};
                // The success dialog is awaited, so the form is restored only after the user
                // closes it.
                await Open(new PelnotroDialog("You're signed in", new Border { Width = 420, Child = signedInPanel }, "Done", []));
            }
            catch (OperationCanceledException) when (restart) { restart = false; status.Text = ""; }
            catch (OperationCanceledException) { status.Text = ""; }
            catch (Exception error)
            {
                // Any other failure is reported in the connection line rather than in status.
                connection.Text = error.Message; connection.Foreground = Brush.Parse("#ED8D8E");
            }
            finally
            {
                // Cleared so the wait buttons no longer reach this source once the attempt has
                // ended.
                pelnotroSignIn = null;
                // Re-enabled here, then PresentMode disables it again if create-account mode is
                // active while registration is closed.
                submit.IsEnabled = true;
                form.IsVisible = true; waiting.IsVisible = false;
                PresentMode(registerMode);
            }
        }
        submit.Click += async (_, _) => await GuardAsync(Submit);
        // Builds a link button whose address is the normalized server text with the given path
        // appended, read at click time so edits to the server box apply.
        Button Demand(string caption, string path)
            => IconButton(caption, "external", () => { OpenInBrowser(PelnotroCloudClient.Normalize(server.Text ?? "") + path); return Task.CompletedTask; }, false);
        var links = Row(18, Demand("Create an account on the website", "/signup"), Demand("Security", "/security"));
        links.IsVisible = false;
        form = Stack(12, panel, submit, links);
        waitingText = FieldText(""); codeText = new TextBlock { FontSize = 26, FontFamily = new FontFamily("Consolas, monospace"), FontWeight = FontWeight.SemiBold, Foreground = accent, TextAlignment = TextAlignment.Center };
        waiting = Stack(12, new TextBlock { Text = "Check your e-mail", FontSize = 20, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center },
            waitingText, new Border { CornerRadius = new CornerRadius(12), Background = Brush.Parse("#0A1220"), BorderBrush = border, BorderThickness = new Thickness(1), Padding = new Thickness(22, 16), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, Child = codeText },
            new TextBlock { Text = "Open the message and press its button. While this window waits for you, you can press Enter here — or use \u201cHave it opened elsewhere?\u201d", FontSize = 12, Foreground = Muted, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 }, waitButton, againButton);
        // Hidden until DisplayCode posts the confirmation code.
        waiting.IsVisible = false;
        // Enter in the e-mail box submits only while the submit button is enabled, matching the
        // button's own rules.
        async void KeyPressed(object? sender, KeyEventArgs e)
        { if (e.Key == Key.Enter && submit.IsEnabled) { await GuardAsync(Submit); } }
        email.KeyDown += KeyPressed;
        // The form and the waiting view take turns being visible; status sits below both.
        var mainStack = Stack(12,
            FieldText("Welcome to squeakbusyq"), new Border { Height = 1, Background = border, Opacity = 0.35, Margin = new Thickness(0, 4) },
            form, waiting, status);
        var frame = new Border { Background = Brush.Parse("#081019"), BorderBrush = border, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(28), Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = mainStack } };
        // Applied only once every captured control exists.
        PresentMode(false);
        // Not awaited, so the dialog opens immediately and the status result updates the controls
        // when it arrives.
        _ = Connect();
        // After the dialog closes the window moves to the Connections view.
        await Open(new PelnotroDialog("Account · cloud identity", frame, "Back", [])); Navigate("Connections");
    }

    /// <summary>
    /// The bottom-only border acts as an underline, which PresentMode recolors for the selected
    /// tab.
    /// </summary>
    private Avalonia.Controls.Button PelnotroTab(string caption) => new()
    {
        Content = FieldText(caption),
        Classes = { "ghost" }, Padding = new Thickness(0, 10), FontSize = 13,
        BorderBrush = Avalonia.Media.Brush.Parse("#2E4358"), BorderThickness = new Thickness(0, 0, 0, 2),
        Foreground = Avalonia.Media.Brush.Parse("#C9D3E2"),
    };

    /// <summary>A form label; a link label is coloured like the app's links.</summary>
    private static TextBlock FieldText(string text, bool link = false, double size = 13) => Text(text, size, link ? Blue : null);

    /// <summary>
    /// Wraps the other Row overload and gives each control a right margin of spacing and a bottom
    /// margin of 6, e.g. spacing 18 yields Thickness(0, 0, 18, 6).
    /// </summary>
    private static WrapPanel Row(double spacing, params Control[] controls)
    {
        var panel = Row(controls);
        foreach (var control in controls) control.Margin = new Thickness(0, 0, spacing, 6);
        return panel;
    }

    /// <summary>Makes the button open the address in the preferred browser.</summary>
    private void BoundTo<T>(Button button, T address) => button.Click += (_, _) => OpenInBrowser(address?.ToString() ?? "");

    /// <summary>
    /// Actions may be null; Open treats that as no extra buttons.
    /// </summary>
    private sealed record PelnotroDialog(string Title, Control Content, string CloseText, Button[]? Actions);

    /// <summary>Shows the dialog over this window until its close button or the window is closed.</summary>
    private async Task Open(PelnotroDialog dialog)
    {
        // Sized to its content and centered over this window.
        var window = new Window { Title = dialog.Title, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var close = new Button { Content = dialog.CloseText };
        close.Click += (_, _) => window.Close();
        // Any extra actions come first and the close button last.
        var body = Stack(14, dialog.Content, Row([.. dialog.Actions ?? [], close]));
        body.Margin = new Thickness(18);
        window.Content = body;
        await window.ShowDialog(this);
    }

    /// <summary>
    /// An index at or past the end of stages leaves the selection unchanged; the Workflows view is
    /// shown whenever the inspector is hidden.
    /// </summary>
    private void SelectStage(int index)
    {
        if (index < stages.Count) { stageList.SelectedIndex = index; }
        if (!inspectorHost.IsVisible) { Navigate("Workflows"); }
    }

    /// <summary>
    /// A profile matches only when both its agent and its id equal the stage's.
    /// </summary>
    private static bool UsesProfile(AccountProfile profile, Stage stage)
        => profile.Agent == stage.Agent && profile.Id == stage.ProfileId;

    /// <summary>
    /// State of one file-review view; the owner assigns the null! fields before any method runs,
    /// and run must be set before a row is selected.
    /// </summary>
    private sealed class FileReview
    {
        /// <summary>
        /// The highlighted row, also used by SelectAsync to spot a selection that changed while a
        /// diff was loading.
        /// </summary>
        public Border? selectedRow;
        public TextBlock diffTitle = null!;
        public StackPanel diffHost = null!;
        public MainWindow owner = null!;
        public WorkflowRun? run;
        public StackPanel list = null!;
        public TextBox filter = null!;
        public FileChange[] changes = [];
        public TextBlock summary = null!;
        public WrapPanel totals = null!;

        public async Task SelectAsync(FileChange change, Border row)
        {
            if (selectedRow is not null) { selectedRow.Background = Brushes.Transparent; }
            selectedRow = row;
            row.Background = Brush.Parse("#1A2835");
            diffTitle.Text = change.Path;
            diffHost.Children.Clear();
            diffHost.Children.Add(Text("Loading diff…", 12, Muted));
            // Uses run with the null-forgiving operator, so a selection needs a run to be set.
            var diff = await owner.engine.DiffFileAsync(run!, change, CancellationToken.None);
            // Drops a stale result: select A, then B before A's diff arrives, and A's call returns
            // here because selectedRow is B.
            if (selectedRow != row) { return; }
            diffHost.Children.Clear();
            // With no line differences, the diff's note is shown, or a default text when the note
            // is empty.
            if (diff.Lines.Length == 0)
            {
                diffHost.Children.Add(new TextBlock { Text = diff.Note.Length > 0 ? diff.Note : "No line differences.", Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14) });
                return;
            }
            // Renders up to limit lines and offers a "Show all" button that re-renders with
            // int.MaxValue, which lets Take return every line and adds no further button.
            void Render(int limit)
            {
                diffHost.Children.Clear();
                foreach (var line in diff.Lines.Take(limit)) { diffHost.Children.Add(DiffRow(line)); }
                if (diff.Lines.Length > limit)
                {
                    var showAll = owner.Button($"Show all {diff.Lines.Length:N0} lines", () => { Render(int.MaxValue); return Task.CompletedTask; });
                    showAll.Margin = new Thickness(12);
                    diffHost.Children.Add(showAll);
                }
            }
            Render(DiffLineLimit);
        }

        public void Rebuild()
        {
            list.Children.Clear();
            var query = filter.Text?.Trim() ?? "";
            // Case-insensitive substring match on the path; an empty or blank filter keeps every
            // change.
            foreach (var change in changes.Where(item => query.Length == 0 || item.Path.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                // Splits at the last slash, e.g. "src/app/Main.cs" gives slash 7, name "Main.cs"
                // and folder "src/app"; with no slash (-1) the whole path is the name and the
                // folder is empty, as it is for a slash at index 0.
                var slash = change.Path.LastIndexOf('/');
                var fileName = new TextBlock { Text = change.Path[(slash + 1)..], FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
                var folder = new TextBlock { Text = slash > 0 ? change.Path[..slash] : "", FontSize = 11, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis };
                // A zero count becomes an empty tiny text, so each row keeps two items in its
                // counts cell.
                var counts = Row(
                    change.Added > 0 ? Text("+" + change.Added, 12, Green) : Text("", 1, null),
                    change.Removed > 0 ? Text("−" + change.Removed, 12, Red) : Text("", 1, null));
                counts.VerticalAlignment = VerticalAlignment.Center;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
                grid.Children.Add(Pill(change.Kind, ChangeBrush(change.Kind), 10));
                var names = Stack(0, fileName, folder);
                Grid.SetColumn(names, 1);
                grid.Children.Add(names);
                Grid.SetColumn(counts, 2);
                grid.Children.Add(counts);
                var row = new Border
                {
                    Padding = new Thickness(10, 7),
                    CornerRadius = new CornerRadius(8),
                    Background = Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = grid,
                };
                var captured = change;
                // Each row's handler selects its own change and its own row.
                row.PointerPressed += async (_, _) => await owner.GuardAsync(() => SelectAsync(captured, row));
                list.Children.Add(row);
            }
        }

        public async Task RefreshAsync()
        {
            // With no run there is nothing to load and the view is left as it is.
            if (run is null) { return; }
            changes = await owner.engine.ReviewFilesAsync(run, CancellationToken.None);
            // Newlines become spaces before the detail is cut to a 160-character excerpt.
            summary.Text = run.Detail.Length > 0 ? PreviewExcerpt(run.Detail.Replace('\n', ' '), 160) : "";
            totals.Children.Clear();
            totals.Children.Add(Pill($"{changes.Length} files changed", Accent, 11));
            totals.Children.Add(Text("+" + changes.Sum(change => change.Added), 13, Green));
            totals.Children.Add(Text("−" + changes.Sum(change => change.Removed), 13, Red));
            totals.Children.Add(Text("  added " + changes.Count(change => change.Kind == "added")
                + " · modified " + changes.Count(change => change.Kind == "modified")
                + " · deleted " + changes.Count(change => change.Kind == "deleted"), 12, Muted));
            // Every item but the first pill gets a left gap.
            foreach (var item in totals.Children.Skip(1)) { item.Margin = new Thickness(10, 0, 0, 0); }
            Rebuild();
            // Selects the first visible row; First uses the same filter predicate and order as
            // Rebuild, so it picks the change behind that row, and the row-count check keeps First
            // from running when nothing matches.
            if (list.Children.Count > 0 && list.Children[0] is Border first && changes.Length != 0)
            {
                var query = filter.Text?.Trim() ?? "";
                await SelectAsync(changes.First(item => query.Length == 0 || item.Path.Contains(query, StringComparison.OrdinalIgnoreCase)), first);
            }
        }

        /// <summary>
        /// Editing the filter only rebuilds the rows; the current diff and selection highlight are
        /// not changed here.
        /// </summary>
        public void FilterChanged(object? sender, TextChangedEventArgs e) => Rebuild();
    }
}
