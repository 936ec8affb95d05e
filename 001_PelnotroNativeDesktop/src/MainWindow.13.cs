/*
 * Builds the starter-workflow dialog and the app-update panel, and holds the brushes, path-data
 * tables and small layout helpers the window shares. ShowTemplatesAsync creates every control,
 * stores them on a TemplatesDialog that renders the cards and handles the filter and save events,
 * then waits until that modal window closes. The update steps run in order: BuildUpdates creates
 * the buttons hidden, CheckUpdatesAsync keeps any found release in pendingUpdate and shows the
 * download button, DownloadUpdateAsync saves the installer to updateFolder and shows the folder
 * button, and OpenUpdateFolderAsync opens that folder. Network calls use windowLifetime's token,
 * and a cancellation of that token ends them without a message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    private async Task ShowTemplatesAsync()
    {
        // Each dialog gets its own cards, filter, agent and save fields, held by its TemplatesDialog.
        var dialog = new Window { Title = "Starter workflows", Width = 1040, Height = 740, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Every control is assigned to this holder before Render is called, so the first render
        // and the handlers find all their fields set.
        var templates = new TemplatesDialog { owner = this, dialog = dialog };
        templates.cards = new StackPanel { Spacing = 12 };
        // The filter lists "All", then each audience, then "My templates"; with two audiences A
        // and B it holds four entries and starts on "All".
        var audiences = new[] { "All" }.Concat(WorkflowTemplates.Audiences).Append("My templates").ToArray();
        templates.filter = new ComboBox { ItemsSource = audiences, SelectedIndex = 0, MinWidth = 200 };
        // Index 0 keeps each stage's own agent, and indexes 1 to 3 follow the order of the agent
        // array, each forcing that one agent onto every stage.
        var agentItems = new[] { "Agents as designed" }.Concat(new[] { Agent.Codex, Agent.Claude, Agent.Gemini }.Select(agent => $"Use {agent} for every stage")).ToArray();
        templates.agentBox = new ComboBox { ItemsSource = agentItems, SelectedIndex = 0, MinWidth = 260 };
        templates.saveName = new TextBox { PlaceholderText = "Name for your template, e.g. Team feature flow", MaxLength = 80, MinWidth = 320 };
        // This box lists only the audiences, without "All" or "My templates", so its indexes are
        // one lower than the filter's for the same audience.
        templates.saveAudience = new ComboBox { ItemsSource = WorkflowTemplates.Audiences, SelectedIndex = 0, MinWidth = 180 };
        templates.saveNotice = Text("", 12, Muted);
        // SelectedIndex was set in the initializer before this subscription, so no change event
        // fills the cards at startup; Render is called explicitly for that.
        templates.filter.SelectionChanged += templates.FilterChanged;
        templates.Render();
        var help = new Expander
        {
            Header = "How PELNOTRO workflows work (read this first)",
            Content = new TextBlock
            {
                Text = "How an PELNOTRO workflow runs\n"
                    + "• Stages run in order. A Plan stage reads the project (read-only) and writes a plan with an acceptance checklist; an Implementation stage edits files; a Review stage reads the result and answers PASS or FIX.\n"
                    + "• Anything an implementation stage cannot finish is reported as open work. PELNOTRO continues it automatically for a few passes (set per stage), pauses with a specific action if you are needed (for example credentials), and never marks unfinished work done on its own.\n"
                    + "• A FIX verdict sends the work back to implementation with the findings, up to the Review stage's fix-loop limit, then asks you.\n"
                    + "• All stages share one short log of decisions, verified facts, open items and your notes. Add a note any time between stages and every later stage sees it.\n"
                    + "• Automatic passes stop when the run reaches its token budget. You can always continue manually.\n"
                    + "• Every setting here is a starting point: apply a template, then edit any stage, or save your edited workflow as your own template.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Margin = new(6, 4)
            }
        };
        var top = Stack(8, Text("Starter workflows", 22, Accent), Text("Pick a ready-made workflow for your role, use it as it is, or change it afterwards. Applying one replaces the stages of this chat; your history and project stay.", 13, Muted), help, Row(Text("Show", 12, Muted), templates.filter, templates.agentBox));
        top.Margin = new(18, 16, 18, 8);
        var save = Button("Save my current workflow as a template", templates.SaveAsync);
        var saveBar = Stack(6,
            Row(templates.saveName, templates.saveAudience, save),
            templates.saveNotice);
        saveBar.Margin = new(18, 8, 18, 14);
        // With horizontal scrolling disabled, the cards are limited to the viewport width instead
        // of growing sideways.
        var scroll = new ScrollViewer { Content = templates.cards, Margin = new(18, 0), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // A DockPanel fills its last child into the remaining space, so the scroll area is added
        // after the docked header and save bar to take the middle.
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(saveBar, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(saveBar);
        root.Children.Add(scroll);
        dialog.Content = root;
        // Returns only once the dialog is closed.
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Keeps only the ASCII letters and digits of the URL's second path segment, up to 60 of them,
    /// as the folder suffix; a path of "/file/AbC-12/x" yields "AbC12". When none are left, the
    /// session id in "N" form, 32 hex digits without hyphens, is used. The URL must be absolute and
    /// its path must have at least two non-empty segments. CreateDirectory does nothing when the
    /// folder already exists, so repeated calls return the same path.
    /// </summary>
    private string EnsureDesignFolder(string url)
    {
        var segments = new Uri(url).AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var name = new string(segments[1].Where(char.IsAsciiLetterOrDigit).Take(60).ToArray());
        var folder = Path.Combine(store.WorktreeDirectory, "design-workspaces", "Figma-" + (name.Length > 0 ? name : currentSession.Id.ToString("N")));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Reads the informational version of the assembly that holds WorkflowEngine and drops
    /// everything from the first '+' on, so any build suffix is left out of the comparison; without
    /// the attribute the value is "0.0.0".
    /// </summary>
    private static string CurrentVersion =>
        (typeof(WorkflowEngine).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault())?.InformationalVersion?.Split('+')[0] ?? "0.0.0";

    private Control BuildUpdates()
    {
        // The stored feed address fills the box, and an empty address selects the setup hint below
        // instead of the check prompt.
        updateFeedBox.Text = store.ReadUpdateFeed();
        updateDownloadButton = Button("Download & verify", DownloadUpdateAsync);
        // Stays hidden until a check finds a release.
        updateDownloadButton.IsVisible = false;
        updateFolderButton = Button("Open folder", OpenUpdateFolderAsync);
        // Stays hidden until a download succeeds.
        updateFolderButton.IsVisible = false;
        updateStatus.Text = updateFeedBox.Text.Length == 0
            ? "Enter the address of the folder that holds your published installers (it contains release.json and SHA256SUMS) to enable update checks."
            : "Check whether a newer version has been published.";
        return Frame(Stack(10,
            Text("App updates", 18, Accent),
            Text($"You are running PELNOTRO Agents Hub {CurrentVersion}. Updates are verified against a published SHA-256 checksum and are never installed automatically: you run the downloaded installer yourself, and your chats, runs and settings stay in place.", 12, Muted),
            updateFeedBox,
            Row(Button("Save address", () =>
            {
                // A null box text is saved as an empty address.
                store.SaveUpdateFeed(updateFeedBox.Text ?? "");
                updateStatus.Text = "Address saved.";
                return Task.CompletedTask;
            }),
            Button("Check for updates", () => CheckUpdatesAsync(false)),
            updateDownloadButton,
            updateFolderButton),
            updateStatus));
    }

    private async Task CheckUpdatesAsync(bool silent)
    {
        // The box text wins over the stored address; the store is read only when Text is null, and
        // surrounding spaces are removed either way.
        var folder = (updateFeedBox.Text ?? store.ReadUpdateFeed()).Trim();
        if (folder.Length == 0)
        {
            // A silent check writes nothing to the status line, not even this prompt.
            if (!silent)
            {
                updateStatus.Text = "Enter your download folder address first.";
            }
            return;
        }
        try
        {
            if (!silent)
            {
                // Only a manual check saves the typed address, so a background check never stores
                // unsaved edits.
                store.SaveUpdateFeed(folder);
                updateStatus.Text = "Checking…";
            }
            // A null result counts as "no newer release" and hides the download button.
            pendingUpdate = await UpdateChecker.CheckAsync(updateHttp, folder, CurrentVersion, windowLifetime.Token);
            // The buttons are null until BuildUpdates has run, so a check started before the panel
            // is built skips them.
            if (updateDownloadButton != null)
            {
                updateDownloadButton.IsVisible = pendingUpdate != null;
            }
            if (updateFolderButton != null)
            {
                // A new check hides the folder button, because the download it pointed to belongs
                // to an earlier result.
                updateFolderButton.IsVisible = false;
            }
            if (pendingUpdate != null)
            {
                MarkUpdateAvailable(pendingUpdate.Version);
                // Size is in bytes and is divided by 1048576 with at most one decimal: 15728640
                // shows as "15" and 16252928 as "15.5".
                updateStatus.Text = $"Version {pendingUpdate.Version} is available ({pendingUpdate.Size / 1048576.0:0.#} MB). Download & verify saves it to your Downloads folder.";
                if (silent)
                {
                    // A silent check that finds a release also sets the window's notice, since
                    // nobody is looking at the update panel.
                    notice.Text = "PELNOTRO " + pendingUpdate.Version + " is available. Open Connections → Updates to download it.";
                }
            }
            else if (!silent)
            {
                updateStatus.Text = "You are up to date (" + CurrentVersion + ").";
            }
        }
        // Only the window's closing is silent; an HTTP timeout is reported below.
        catch (OperationCanceledException) when (windowLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or HttpRequestException or System.Text.Json.JsonException or KeyNotFoundException or TaskCanceledException)
        {
            // Failures of the listed kinds stay invisible in silent mode; other exception types
            // pass through to the caller.
            if (!silent)
            {
                updateStatus.Text = "Could not check for updates: " + exception.Message;
            }
        }
    }

    private async Task DownloadUpdateAsync()
    {
        // Taken into a local so the download keeps the release it started with even if a later
        // check replaces pendingUpdate.
        var release = pendingUpdate;
        if (release is null)
        {
            return;
        }
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Prefers Downloads under the user profile and falls back to an "updates" folder in the
        // cache; the choice is kept in updateFolder for OpenUpdateFolderAsync.
        updateFolder = Directory.Exists(downloads) ? downloads : Path.Combine(store.CacheDirectory, "updates");
        try
        {
            updateStatus.Text = "Downloading…";
            // Each reported fraction is formatted as a whole percent, so 0.42 shows as 42 percent.
            var progress = new SyncProgress(fraction => updateStatus.Text = $"Downloading… {fraction:P0}");
            var path = await UpdateChecker.DownloadAsync(updateHttp, release, updateFolder, progress, windowLifetime.Token);
            updateStatus.Text = "Downloaded and verified (SHA-256 matches): " + path + "\nClose PELNOTRO, run this installer, then reopen PELNOTRO. Nothing was installed automatically.";
            if (updateFolderButton != null)
            {
                updateFolderButton.IsVisible = true;
            }
        }
        // Only the window's closing is silent; an HTTP timeout is reported below.
        catch (OperationCanceledException) when (windowLifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or HttpRequestException or IOException or TaskCanceledException)
        {
            // The folder button stays hidden here, as the last check left it.
            updateStatus.Text = "The update was not saved: " + exception.Message;
        }
    }

    private async Task OpenUpdateFolderAsync()
    {
        if (updateFolder == null)
        {
            return;
        }
        // The folder is made absolute before it becomes a Uri, and the launcher opens it; the
        // window must already belong to a TopLevel.
        await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(new Uri(Path.GetFullPath(updateFolder)));
    }

    /// <summary>
    /// Each brush is parsed once and shared by every control that uses it.
    /// </summary>
    private static readonly IBrush AddedBack = Brush.Parse("#10261A");
    private static readonly IBrush RemovedBack = Brush.Parse("#2A1316");
    private static readonly IBrush HunkBack = Brush.Parse("#142231");
    private static readonly IBrush Gutter = Brush.Parse("#5E6E7E");

    private static readonly IBrush Muted = Brush.Parse("#91A0AF");

    private static readonly IBrush Accent = Brush.Parse("#D8AE74");

    private static readonly IBrush Green = Brush.Parse("#7FCF9A");

    private static readonly IBrush Amber = Brush.Parse("#E3C26B");

    private static readonly IBrush Red = Brush.Parse("#ED8D8E");

    private static readonly IBrush Blue = Brush.Parse("#75ABDC");

    /// <summary>
    /// Lookups are case-sensitive; "add" and "plus" hold the same path data, and "chat" matches the
    /// "Chat" entry of IconPaths.
    /// </summary>
    private static readonly Dictionary<string, string> UiIcons = new(StringComparer.Ordinal)
    {
        ["add"] = "M12 5v14M5 12h14",
        ["remove"] = "M4 7h16M10 11v6M14 11v6M6 7l1 12h10l1-12M9 7V4h6v3",
        ["up"] = "M12 19V5M6 11l6-6 6 6",
        ["down"] = "M12 5v14M6 13l6 6 6-6",
        ["save"] = "M5 4h11l3 3v13H5zM8 4v5h7V4M8 20v-6h8v6",
        ["gear"] = "M12 9a3 3 0 1 0 0 6 3 3 0 0 0 0-6zM12 3v3M12 18v3M3 12h3M18 12h3M5.6 5.6l2.1 2.1M16.3 16.3l2.1 2.1M5.6 18.4l2.1-2.1M16.3 7.7l2.1-2.1",
        ["info"] = "M12 8v.5M12 11v5M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18z",
        ["chat"] = "M5 5h14a1 1 0 0 1 1 1v9a1 1 0 0 1-1 1H10l-4 4v-4H5a1 1 0 0 1-1-1V6a1 1 0 0 1 1-1z",
        ["chevron"] = "M9 6l6 6-6 6",
        ["menu"] = "M4 7h16M4 12h16M4 17h16",
        ["close"] = "M6 6l12 12M18 6L6 18",
        ["refresh"] = "M20 12a8 8 0 1 1-2.5-5.8M20 4v5h-5",
        ["external"] = "M14 4h6v6M20 4l-9 9M18 14v5H5V6h5",
        ["lock"] = "M7 11V8a5 5 0 0 1 10 0v3M6 11h12v9H6zM12 15v2",
        ["bolt"] = "M13 3L5 13h6l-1 8 8-10h-6z",
        ["plus"] = "M12 5v14M5 12h14",
        ["user"] = "M12 12a4 4 0 1 0 0-8 4 4 0 0 0 0 8zM5 20a7 7 0 0 1 14 0",
        ["gearwheel"] = "M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6zM19.4 13a7.5 7.5 0 0 0 0-2l2-1.5-2-3.4-2.3 1a7.4 7.4 0 0 0-1.7-1L15 3.5h-4l-.4 2.6a7.4 7.4 0 0 0-1.7 1l-2.3-1-2 3.4 2 1.5a7.5 7.5 0 0 0 0 2l-2 1.5 2 3.4 2.3-1a7.4 7.4 0 0 0 1.7 1l.4 2.6h4l.4-2.6a7.4 7.4 0 0 0 1.7-1l2.3 1 2-3.4z",
    };

    /// <summary>
    /// Keyed by the titles passed to Navigate, such as "Code changes", so a title renamed there
    /// needs its key renamed here.
    /// </summary>
    private static readonly Dictionary<string, string> IconPaths = new(StringComparer.Ordinal)
    {
        ["Chat"] = "M5 5h14a1 1 0 0 1 1 1v9a1 1 0 0 1-1 1H10l-4 4v-4H5a1 1 0 0 1-1-1V6a1 1 0 0 1 1-1z",
        ["Agents World"] = "M12 4a2 2 0 1 1 0 4 2 2 0 0 1 0-4zM6 16a2 2 0 1 1 0 4 2 2 0 0 1 0-4zM18 16a2 2 0 1 1 0 4 2 2 0 0 1 0-4zM12 8v3M12 11l-5 5M12 11l5 5",
        ["Workflows"] = "M4 5h6v5H4zM14 14h6v5h-6zM10 7.5h2a2 2 0 0 1 2 2V14",
        ["Connections"] = "M10 14a4 4 0 0 0 5.66 0l2.5-2.5a4 4 0 0 0-5.66-5.66l-.8.8M14 10a4 4 0 0 0-5.66 0l-2.5 2.5a4 4 0 0 0 5.66 5.66l.8-.8",
        ["Code changes"] = "M8 7l-5 5 5 5M16 7l5 5-5 5M14 4l-4 16"
    };

    private AppAccess CurrentAccess() => engine.Cloud.Access();

    /// <summary>
    /// Puts a 12-point muted caption above the given controls, with 4 units of spacing.
    /// </summary>
    internal static Control Labeled(string caption, params Control[] controls)
    {
        return Stack(4, [Text(caption, 12, Muted), .. controls]);
    }

    /// <summary>
    /// Like Labeled, but with a 14-point accent title, 10 units of spacing and a frame around the
    /// group.
    /// </summary>
    internal static Control Section(string title, params Control[] controls)
    {
        return Frame(Stack(10, [Text(title, 14, Accent), .. controls]));
    }

    /// <summary>
    /// Compares ids only, so a different object for the same chat still counts as current.
    /// </summary>
    private bool IsCurrentSession(ChatSession session) => session.Id == currentSession.Id;

    /// <summary>
    /// This wrapper and the next two return a Task so their actions fit the handler shape the
    /// Button helper takes.
    /// </summary>
    private Task RecheckPreflightAsync()
    {
        return RefreshPreflightAsync(true);
    }

    private Task ShowCodeChangesAsync()
    {
        Navigate("Code changes"); return Task.CompletedTask;
    }

    private Task DropSuggestionAsync()
    {
        DropSuggestion(); return Task.CompletedTask;
    }

    /// <summary>
    /// Numbers the chips from 1 and maps Plan, Implementation and Review to short words, with every
    /// other role shown as "design"; a second stage named "Check" with the Review role reads "2.
    /// Check · review". The right and bottom margins keep space between chips when the row wraps.
    /// </summary>
    internal static Control StageChips(Stage[] items)
    {
        return Row(items.Select((stage, index) => (Control)new Border
        {
            Padding = new(9, 5),
            Margin = new(0, 0, 6, 6),
            CornerRadius = new(6),
            Background = Brush.Parse("#141F2A"),
            BorderBrush = Brush.Parse("#33475A"),
            BorderThickness = new(1),
            Child = Text($"{index + 1}. {stage.Name} · {stage.Role switch { StageRole.Plan => "plan", StageRole.Implementation => "build", StageRole.Review => "review", _ => "design" }}", 11, Muted)
        }).ToArray());
    }

    /// <summary>
    /// ToString returns the label so a list control shows it; the id is nullable, so a choice can
    /// carry a label without an id.
    /// </summary>
    private sealed record TrackerChoice(Guid? Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Shown by its label in the same way as TrackerChoice.
    /// </summary>
    private sealed record AccountChoice(Guid? Id, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed partial record RetryChoice(Guid? Id, string Model, string Effort, bool AllowProjectSetup, bool BrowserTesting);
}
