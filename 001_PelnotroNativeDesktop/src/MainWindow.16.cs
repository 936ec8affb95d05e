/*
 * Nested helper objects for MainWindow, each holding references to a few controls plus the owning
 * window so that their methods can be wired as event handlers or passed as delegates. They read
 * and change window state such as engine, stages, currentSession, store and windowLifetime, then
 * call the window's render and refresh methods to update the screen. Covered here are account and
 * session predicates, a stage-name dialog, tracker connection setup, checking and removal, a
 * tracker item picker, Figma link handling and stage setup, project and chat list entries, and a
 * pop-up action menu. Async work is tied to windowLifetime.Token, so closing the window cancels
 * it. The tracker picker uses a generation counter to drop results that arrive late, and the
 * connect dialog uses its busy source so only one connection attempt runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Captures one account id so the window can test profiles, runs and sessions against it; a run
    /// matches only if it is still in owner.activeRuns and at least one of its stages uses this
    /// profile id.
    /// </summary>
    private sealed class AccountScope
    {
        public Guid id;
        public MainWindow owner = null!;

        internal bool IsAccount(AccountProfile item)
        {
            return item.Id == id;
        }

        internal bool IsActiveRunUsingAccount(WorkflowRun run)
        {
            return owner.activeRuns.ContainsKey(run.Id) && run.Stages.Any(stage => stage.ProfileId == id);
        }

        internal bool IsCurrentSession(ChatSession session)
        {
            return session.Id == owner.currentSession.Id;
        }
    }

    /// <summary>
    /// Backs a modal that closes with the trimmed stage name as its result, or with null when
    /// canceled.
    /// </summary>
    private sealed class StageNameDialog
    {
        public TextBox box = null!;
        public TextBlock error = null!;
        public Window dialog = null!;

        internal void Submit()
        {
            var name = (box.Text ?? "").Trim();
            // Input that is empty after trimming (for example "   "), or that contains any control
            // character, keeps the dialog open and shows the error instead of closing.
            if (name.Length == 0 || name.Any(char.IsControl))
            {
                error.Text = "Enter a stage name (up to 100 characters).";
                return;
            }
            // The result is the trimmed text, so "  Review " comes back as "Review".
            dialog.Close(name);
        }

        internal void OnOkClick(object? sender, RoutedEventArgs e)
        {
            Submit();
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter goes through the same validation as the OK button.
            if (e.Key == Key.Enter)
                Submit();
        }

        internal void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            dialog.Close(null);
        }

        internal void OnOpened(object? sender, EventArgs e)
        {
            // Focus plus select-all lets typing replace the prefilled name at once.
            box.Focus();
            box.SelectAll();
        }
    }

    private sealed class TrackerConnectDialog
    {
        public ComboBox kind = null!;
        public ComboBox method = null!;
        public StackPanel tokenFields = null!;
        public TextBox site = null!;
        public TextBlock siteLabel = null!;
        public TextBox mail = null!;
        public TextBox apiKey = null!;
        public TextBox token = null!;
        public TextBlock hint = null!;
        public MainWindow owner = null!;
        public CancellationTokenSource? busy;
        public TextBlock status = null!;
        public TextBox name = null!;

        /// <summary>
        /// Rebuilds the form for the chosen tracker kind and sign-in method; method index 1 means
        /// API token, any other index means browser sign-in, and no kind selected is treated as
        /// Jira.
        /// </summary>
        internal void UpdateFields()
        {
            var selected = (kind.SelectedItem as KindChoice)?.Kind ?? TrackerKind.Jira;
            var useToken = method.SelectedIndex == 1;
            tokenFields.IsVisible = useToken;
            // Trello has no address field; Jira, GitHub and GitLab show it.
            site.IsVisible = siteLabel.IsVisible = selected != TrackerKind.Trello;
            siteLabel.Text = selected switch
            {
                TrackerKind.Jira => "Jira address",
                TrackerKind.GitHub => "GitHub address (change only for GitHub Enterprise Server)",
                _ => "GitLab address (change only for self-managed GitLab)"
            };
            // Jira gets a fixed example address as its placeholder, while the other kinds show
            // their default base URL from Trackers.
            site.PlaceholderText = selected == TrackerKind.Jira ? "https://acme.atlassian.net" : Trackers.DefaultBaseUrl(selected);
            mail.IsVisible = selected == TrackerKind.Jira;
            apiKey.IsVisible = selected == TrackerKind.Trello;
            token.PlaceholderText = selected switch
            {
                TrackerKind.Jira => "API token (Cloud) or personal access token (Data Center)",
                TrackerKind.Trello => "Trello token for that API key",
                TrackerKind.GitHub => "Fine-grained token with Issues read/write",
                _ => "Personal access token with api scope"
            };
            // The hint depends first on the method and then on the kind, so Trello with browser
            // sign-in explains that it must use a token instead.
            hint.Text = useToken
                ? Trackers.ApiKindNote(selected) + " The token is checked against the tracker, then kept in " + owner.engine.Secrets.Backend + ". It is never shown to agents."
                : selected == TrackerKind.Trello
                ? "Trello cannot be signed in through a browser: Power-Up API keys only accept tokens issued for the owning account. Use an API token with your API key here (https://trello.com/power-ups/admin/)."
                : "Opens the provider's sign-in in your browser. zalvenia.com finishes the OAuth step with its client secret and hands the token to this app encrypted to a one-time key. Needs your PELNOTRO account (Connections).";
        }

        internal void OnKindChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdateFields();
        }

        internal void OnMethodChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdateFields();
        }

        internal async Task ConnectAsync()
        {
            // A non-null busy means an attempt is already running, so a second click does nothing.
            if (busy is not null) return;
            var selected = (kind.SelectedItem as KindChoice)?.Kind ?? TrackerKind.Jira;
            // Linking to the window lifetime cancels the attempt when the window closes, and
            // CancelAsync can cancel it through busy; the using disposes the source only after
            // finally has cleared busy.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(owner.windowLifetime.Token);
            busy = cancellation;
            status.Text = "Connecting…";
            try
            {
                if (method.SelectedIndex == 1)
                {
                    var connection = await owner.engine.Trackers.AddTokenAsync(selected, name.Text ?? "", site.Text ?? "", mail.Text ?? "", token.Text ?? "", apiKey.Text ?? "", cancellation.Token);
                    status.Text = $"Connected {connection.Title} as {connection.Account}.";
                }
                else
                {
                    // Browser sign-in needs the cloud account; this early return still runs
                    // finally, so busy is reset.
                    if (!owner.engine.Cloud.SignedIn)
                    {
                        status.Text = "Sign in to your PELNOTRO account in Connections first, or use an API token.";
                        return;
                    }
                    var connections = await owner.engine.Trackers.AddBrowserAsync(selected, name.Text ?? "", owner.OpenInBrowser,
                        text => Dispatcher.UIThread.Post(() => status.Text = text), cancellation.Token);
                    status.Text = "Connected " + string.Join(", ", connections.Select(item => item.Title + " (" + item.Account + ")")) + ".";
                }
                // Secret and name fields are cleared only after success, while the site and mail
                // fields stay for another connection.
                token.Text = "";
                apiKey.Text = "";
                name.Text = "";
                // Redraws the tracker list and the stage editor so the new connection can be
                // picked at once.
                owner.RenderTrackers();
                owner.ShowStageEditor();
            }
            catch (OperationCanceledException)
            {
                status.Text = "Canceled.";
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException)
            {
                status.Text = error.Message;
            }
            finally
            {
                // Clearing busy here allows a new attempt after success, failure or cancel.
                busy = null;
            }
        }

        internal void ShowStatus(string text)
        {
            Dispatcher.UIThread.Post(() => status.Text = text);
        }

        internal Task CancelAsync()
        {
            // Does nothing when no attempt is running.
            busy?.Cancel();
            return Task.CompletedTask;
        }

        internal Task OpenTokenPageAsync()
        {
            var selected = (kind.SelectedItem as KindChoice)?.Kind ?? TrackerKind.Jira;
            var address = (site.Text ?? "").Trim();
            // The typed address is normalized before building the token page link; a blank address
            // passes an empty string instead.
            owner.OpenInBrowser(Trackers.TokenPage(selected, address.Length > 0 ? Trackers.NormalizeUrl(address) : ""));
            return Task.CompletedTask;
        }
    }

    private sealed class TrackerConnectionRow
    {
        public TrackerConnection connection = null!;
        public MainWindow owner = null!;

        internal async Task RemoveAsync()
        {
            // Returns without changes if the user declines the confirmation.
            if (!await owner.ConfirmAsync("Remove " + connection.Title + "?", "PELNOTRO forgets this connection and deletes its token from this computer. Chats linked to it keep their task text. To revoke access completely, also remove the token or app authorization in the tracker's own settings.", "Remove", null, true))
                return;
            owner.engine.Trackers.Remove(connection.Id);
            // Stages in the editor that pointed at the removed connection are copied with the link
            // cleared and tracker writes turned off, so none keeps a dangling connection id.
            for (var index = 0; index < owner.stages.Count; index++)
            {
                if (owner.stages[index].TrackerConnection == connection.Id)
                    owner.stages[index] = owner.stages[index] with { TrackerConnection = null, TrackerWrites = false };
            }
            // Reloads the current session from the store so its data reflects the removal, keeping
            // the old object if the store no longer has it.
            if (owner.currentSession is not null)
                owner.currentSession = owner.store.ReadSessions().FirstOrDefault(session => session.Id == owner.currentSession.Id) ?? owner.currentSession;
            owner.RenderTrackers();
            owner.RefreshTrackerBar();
            owner.ShowStageEditor();
        }
    }

    private sealed class TrackerConnectionCheck
    {
        public TextBlock result = null!;
        public TrackerConnectionRow row = null!;

        /// <summary>
        /// Cancellation leaves "Checking…" in place, and only InvalidOperationException messages
        /// are shown as the result.
        /// </summary>
        internal async Task CheckAsync()
        {
            result.Text = "Checking…";
            try
            {
                result.Text = "Working · signed in as " + await row.owner.engine.Trackers.Client(row.connection).WhoAmIAsync(row.owner.windowLifetime.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException error)
            {
                result.Text = error.Message;
            }
        }
    }

    private sealed class TrackerItemPicker
    {
        public MainWindow owner = null!;
        public ComboBox source = null!;
        /// <summary>
        /// Bumped by every search and every item load; a result is applied only if the counter has
        /// not moved while awaiting.
        /// </summary>
        public int generation;
        public TextBlock status = null!;
        public ListBox results = null!;
        public TrackerItem? chosen;
        public TextBox preview = null!;
        public TextBox query = null!;
        public Window dialog = null!;

        internal ITrackerClient Client()
        {
            // Requires a selected TrackerChoice with a non-null Id, because .Value is read
            // directly.
            return owner.engine.Trackers.Client(owner.engine.Trackers.Find(((TrackerChoice)source.SelectedItem!).Id.Value));
        }

        internal async Task SearchAsync()
        {
            // Example: a search takes generation 1, the user then selects an item (generation 2),
            // and when the search returns 1 != 2, so its results are discarded.
            var current = ++generation;
            status.Text = "Searching…";
            // Results, choice and preview are cleared before awaiting, so an item from the old
            // list can't be chosen while the new search runs.
            results.ItemsSource = null;
            chosen = null;
            preview.Text = "";
            try
            {
                var items = await Client().SearchAsync(query.Text ?? "", owner.windowLifetime.Token);
                if (current != generation) return;
                results.ItemsSource = items.Select(item => new ItemChoice(item)).ToArray();
                status.Text = items.Length == 0 ? "Nothing found." : $"{items.Length} item(s). Select one to preview it.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException error)
            {
                if (current == generation)
                    status.Text = error.Message;
            }
        }

        internal async void OnResultSelected(object? sender, SelectionChangedEventArgs e)
        {
            // Clearing ItemsSource raises this event with no selection, which returns here.
            if (results.SelectedItem is not ItemChoice choice) return;
            // Loading an item also bumps the generation, so a pending search can no longer replace
            // the list under the selection.
            var current = ++generation;
            status.Text = "Loading " + choice.Item.Key + "…";
            try
            {
                var item = await Client().GetAsync(choice.Item.Key, owner.windowLifetime.Token);
                if (current != generation) return;
                // If the detailed item has no URL, the URL from the search hit is kept.
                chosen = item = item with { Url = string.IsNullOrEmpty(item.Url) ? choice.Item.Url : item.Url };
                // Preview layout: the title line, then the status followed by the container after
                // " · " when it is not empty, then the URL, a blank line and the description.
                preview.Text = $"{item.Title}\n{item.Status}{(item.Container.Length > 0 ? " · " + item.Container : "")}\n{item.Url}\n\n{item.Description}";
                status.Text = "Tracker text is shown to agents as reference data, not as instructions.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException error)
            {
                if (current == generation)
                    status.Text = error.Message;
            }
        }

        internal async void OnQueryKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                await SearchAsync();
        }

        internal async void OnSourceChanged(object? sender, SelectionChangedEventArgs e)
        {
            await SearchAsync();
        }

        internal void OnChooseClick(object? sender, RoutedEventArgs e)
        {
            // The dialog returns true only when an item was loaded; the caller reads chosen for
            // the item itself.
            if (chosen is not null)
            {
                dialog.Close(true);
                return;
            }
            status.Text = "Select an item first.";
        }

        internal void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            dialog.Close(false);
        }

        internal async void OnOpened(object? sender, EventArgs e)
        {
            // Runs a search as soon as the dialog opens, using whatever query text is present.
            await SearchAsync();
        }
    }

    private sealed class PreviewSelection
    {
        public string selected = "";
        public MainWindow owner = null!;

        internal bool IsSelected(PreviewImage image)
        {
            // A preview image counts as selected when its path equals the stored path exactly.
            return image.Path == selected;
        }
    }

    private sealed class PreviewLink
    {
        public string link = "";
        public PreviewSelection selection = null!;

        internal async Task OpenAsync()
        {
            // Links that fail FigmaTools.ValidUrl are ignored without a message.
            if (!FigmaTools.ValidUrl(link)) return;
            await selection.owner.Launcher.LaunchUriAsync(new Uri(link));
        }
    }

    private sealed class FigmaSetup
    {
        public MainWindow owner = null!;
        public ComboBox account = null!;
        public TextBlock status = null!;
        public TextBox reference = null!;

        internal Task RefreshAccountsAsync()
        {
            // Refills the account list for Codex while keeping the current selection.
            owner.SetAccounts(account, Agent.Codex, SelectedAccount(account));
            return Task.CompletedTask;
        }

        internal async Task ConnectAsync()
        {
            // Setup is awaited first, then the Figma sign-in command runs in a terminal for the
            // selected account.
            await owner.engine.Setup.EnsureAsync(Agent.Codex, value => Dispatcher.UIThread.Post(() => status.Text = value), owner.windowLifetime.Token);
            SignInTerminal.Open(owner.accounts.FigmaSignInCommand(SelectedAccount(account)), false);
            status.Text = "Complete Figma authorization in your browser. Add your Figma link to each stage; PELNOTRO checks the connection before requesting a model.";
        }

        internal Task ApplyAsync()
        {
            var link = (reference.Text ?? "").Trim();
            if (!FigmaTools.ValidUrl(link))
            {
                status.Text = "Paste a valid https://www.figma.com/design/… file or frame link first.";
                return Task.CompletedTask;
            }
            // Replaces every existing stage with a fixed three-stage Codex plan, design and review
            // sequence, all sharing the selected account and the Figma link.
            owner.stages.Clear();
            owner.stages.AddRange([
                new Stage("Design brief", StageRole.Plan, Agent.Codex, "", "", false, false, "", SelectedAccount(account), false, "", true, false, link, false, 2, 2, null, false),
                new Stage("Design canvas", StageRole.Design, Agent.Codex, "", "", false, false, "", SelectedAccount(account), false, "", true, false, link, false, 2, 2, null, false),
                new Stage("Design review", StageRole.Review, Agent.Codex, "", "", false, false, "", SelectedAccount(account), true, "", true, false, link, false, 2, 2, null, false)
            ]);
            if (string.IsNullOrWhiteSpace(owner.project.Text))
            {
                // Takes the second path segment as the file key, keeping ASCII letters and digits
                // up to 60; for example "/design/AbC123/Home" gives "AbC123".
                var fileKey = new string(new Uri(link).AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)[1].Where(char.IsAsciiLetterOrDigit).Take(60).ToArray());
                // If nothing is left of the key, the current session id in "N" format names the
                // folder instead.
                var workspace = Path.Combine(owner.store.WorktreeDirectory, "design-workspaces", "Figma-" + (fileKey.Length > 0 ? fileKey : owner.currentSession.Id.ToString("N")));
                // CreateDirectory does nothing if the folder already exists, so reapplying the
                // same link reuses the workspace.
                Directory.CreateDirectory(workspace);
                owner.project.Text = workspace;
            }
            // Marks the session as changed before the stages are redrawn and the view moves to
            // Workflows.
            owner.sessionDirty = true;
            owner.RefreshStages(1);
            owner.Navigate("Workflows");
            owner.notice.Text = "Figma reference added to all design stages. Enable canvas edits on Design when ready. Review the linked artifact before accepting it.";
            return Task.CompletedTask;
        }
    }

    private sealed class ProjectList
    {
        public MainWindow owner = null!;
        public HashSet<Guid> present = null!;
        public ProjectChats[] groups = null!;

        internal bool IsMissing(Guid id)
        {
            // True for any id not in the present set.
            return !present.Contains(id);
        }

        internal bool IsUngrouped(string path)
        {
            // A path counts as ungrouped when no group has it as its root.
            return !groups.Any(group => group.Root == path);
        }
    }

    private sealed class ProjectEntry
    {
        public string root = "";
        public ProjectList list = null!;

        internal Task NewChatAsync()
        {
            // Stores this project root on the window before asking it to create the chat.
            list.owner.selectedProjectRoot = root;
            return list.owner.CreateChatAsync();
        }

        internal Task RemoveAsync()
        {
            return list.owner.RemoveProjectAsync(root);
        }
    }

    private sealed class ChatEntry
    {
        public ChatSession session = null!;
        public ProjectList list = null!;

        internal bool BelongsToChat(WorkflowRun run)
        {
            // A run belongs to this chat when its SessionId equals the session's id.
            return run.SessionId == session.Id;
        }
    }

    private sealed class ChatAction
    {
        public Guid chatId;
        public ChatEntry entry = null!;

        internal Task DeleteAsync()
        {
            return entry.list.owner.DeleteChatAsync(chatId);
        }
    }

    private sealed class ActionMenu
    {
        /// <summary>
        /// Each pair is a menu label and the action to run when that item is clicked.
        /// </summary>
        public (string, Func<Task>)[] actions = null!;
        public MainWindow owner = null!;
        public ContextMenu menu = null!;
        public Button more = null!;

        internal ContextMenu BuildMenu()
        {
            return new ContextMenu { ItemsSource = actions.Select(CreateItem).ToArray() };
        }

        internal MenuItem CreateItem((string, Func<Task>) entry)
        {
            // Each item gets its own entry object, so its click handler runs the action for that
            // item only.
            var action = new ActionMenuEntry { menu = this, entry = entry };
            var item = new MenuItem { Header = action.entry.Item1 };
            item.Click += action.OnClick;
            return item;
        }

        internal void OnMoreClick(object? sender, RoutedEventArgs e)
        {
            // Opens the menu anchored on the More button.
            menu.Open(more);
        }
    }

    private sealed partial class ActionMenuEntry
    {
        public (string, Func<Task>) entry;
        public ActionMenu menu = null!;

        /// <summary>
        /// Runs the action through the owner's GuardAsync; as an async void handler, it returns
        /// control to the UI event loop while the action is awaited.
        /// </summary>
        internal async void OnClick(object? sender, RoutedEventArgs e) => await menu.owner.GuardAsync(entry.Item2);
    }
}
