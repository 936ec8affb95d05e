/*
 * Small helper objects nested in the main window, each holding the values that a button handler,
 * filter or callback needs, and calling back into the window to do the work. The sign-in state
 * checks the form, runs one cloud sign-in at a time, and switches between the form and a waiting
 * panel. The other classes open sign-in pages, track and expand run stages, filter activities and
 * stage groups, check tracker links under time limits, apply recommendations, and run the
 * templates dialog, session links and chat actions. Most of them hold an owner reference and
 * change the window's own fields, such as stages, store, notice and currentSession. Their fields
 * have no defaults, so the creator must set them before calling any method.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    private sealed partial class SignInState
    {
        // The controls and state of the SignInForm that created this.
        public MainWindow owner = null!;
        public PelnotroCloud cloud = null!;
        public TextBox email = null!, name = null!, server = null!;
        public CheckBox terms = null!;
        public TextBlock status = null!, waitingText = null!, codeText = null!;
        public Button submit = null!;
        public StackPanel waiting = null!, form = null!;
        /// <summary>
        /// Redraws the form for a register flag; SubmitAsync calls it with the window's current
        /// registerMode after every attempt that did not sign in.
        /// </summary>
        public Action<bool> render = null!;
        /// <summary>
        /// Each attempt clears this first. If it is true when an attempt ends, the loop starts
        /// another attempt, unless the window is closing.
        /// </summary>
        public bool restart;

        /// <summary>
        /// Only one sign-in may be in flight: a non-null pelnotroSignIn marks a request already
        /// running, so a second submit returns without touching the form.
        /// </summary>
        internal async Task SubmitAsync()
        {
            if (owner.pelnotroSignIn != null)
            {
                return;
            }

            // The trimmed values are stored on the window, so the waiting text and later code read
            // the same strings.
            owner.signInEmail = (email.Text ?? "").Trim();
            owner.signInName = (name.Text ?? "").Trim();
            // Read once, so every retry in the loop below uses the same mode even if the toggle
            // changes meanwhile.
            var registering = owner.registerMode;

            // This is only a loose shape check. "a@b" passes, "ab" fails on length and the missing
            // '@', and "a b@c" fails on the space.
            if (owner.signInEmail.Length < 3 || !owner.signInEmail.Contains('@') || owner.signInEmail.Any(char.IsWhiteSpace))
            {
                status.Text = "Enter your e-mail address.";
                email.Focus();
                return;
            }

            if (registering && owner.signInName.Length == 0)
            {
                status.Text = "Enter your name.";
                name.Focus();
                return;
            }

            // IsChecked is a nullable bool, so an indeterminate box (null) is rejected the same as
            // an unchecked one.
            if (registering && terms.IsChecked != true)
            {
                status.Text = "Accept the terms to create your account.";
                return;
            }

            do
            {
                restart = false;
                // The token is linked to the window's lifetime, so closing the window cancels the
                // request. Storing the source in pelnotroSignIn marks a sign-in as in flight, and
                // "using var" disposes the source at the end of each loop pass.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(owner.windowLifetime.Token);
                owner.pelnotroSignIn = cancel;
                submit.IsEnabled = false;
                status.Text = "Sending the e-mail…";
                try
                {
                    var relay = PelnotroCloudClient.Normalize(server.Text ?? "");
                    // The preference is saved as empty when the relay equals the default, so only
                    // a custom server is remembered.
                    owner.store.SavePreference("pelnotroServer", relay == PelnotroCloudClient.DefaultBaseUrl ? "" : relay);
                    // A name is sent only when registering. The code callback is posted to the UI
                    // thread, where it hides the form and shows the waiting panel with the address
                    // and the code.
                    await cloud.SignInAsync(owner.signInEmail, registering ? owner.signInName : null, registering, CurrentVersion, code =>
                        Dispatcher.UIThread.Post(() =>
                        {
                            form.IsVisible = false;
                            waiting.IsVisible = true;
                            status.Text = "Waiting for you to confirm…";
                            waitingText.Text = $"We sent a link to {owner.signInEmail}.";
                            codeText.Text = code;
                        }), cancel.Token);

                    // Cleared before the account view renders, so that view sees no sign-in in
                    // flight. The finally block clears it again on every other exit.
                    owner.pelnotroSignIn = null;
                    owner.RenderPelnotroAccount("Signed in.");
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, including closing the window, ends the attempt with an empty
                    // status and no message.
                    status.Text = "";
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
                {
                    // Only these three exception types are shown to the user. Any other exception
                    // leaves SubmitAsync after the finally block runs.
                    status.Text = ex.Message;
                }
                finally
                {
                    owner.pelnotroSignIn = null;
                }
            }
            while (restart && !owner.windowLifetime.IsCancellationRequested);

            // Reached only when no attempt signed in: the form comes back and is redrawn for the
            // current mode.
            form.IsVisible = true;
            waiting.IsVisible = false;
            render(owner.registerMode);
        }
    }

    private sealed class SignInPage
    {
        public string path;

        public SignInState signIn;

        internal Task OpenAsync()
        {
            // The path is appended directly to the normalized server address, so it must form a
            // valid URL on its own.
            signIn.owner.OpenInBrowser(PelnotroCloudClient.Normalize(signIn.server.Text ?? "") + path);
            return Task.CompletedTask;
        }
    }

    private sealed class StageProgress
    {
        public RunActivity[] events;

        public MainWindow owner;

        public int current;

        /// <summary>
        /// Contains uses RunActivity's equality, so an item counts as new only if no equal item is
        /// in the events snapshot.
        /// </summary>
        internal bool IsNew(RunActivity item)
        {
            return !events.Contains(item);
        }

        internal void ExpandCurrent()
        {
            // Expands only the tree item at index current and collapses the rest. Items whose
            // container is not realized (no TreeViewItem returned) are skipped.
            for (int i = 0; i < owner.stageNodes.Count; i++)
            {
                if (owner.stageTree.ContainerFromIndex(i) is TreeViewItem treeViewItem)
                {
                    treeViewItem.IsExpanded = i == current;
                }
            }
        }
    }

    private sealed class StageFilter
    {
        public int i;

        internal bool IsInStage(RunActivity item)
        {
            // Both predicates accept an activity whose StageIndex equals i.
            return item.StageIndex == i;
        }

        internal bool BelongsToStage(RunActivity item)
        {
            return item.StageIndex == i;
        }
    }

    private sealed class CategoryFilter
    {
        public string category;

        internal bool Matches(StageNode group)
        {
            // This is an exact, case-sensitive match of the group's Kind against the category
            // string.
            return group.Kind == category;
        }
    }

    private sealed class LinkScope
    {
        public TrackerLink link;

        public string folder;

        internal bool IsLinked(TrackerConnection item)
        {
            // Selects the tracker connection whose Id equals the one stored on the link.
            return item.Id == link.Connection;
        }

        internal ProjectFacts ReadFacts()
        {
            return ProjectFacts.Read(folder);
        }
    }

    private sealed class LinkCheck
    {
        public string folder;

        public CancellationToken token;

        public MainWindow owner;

        internal ProjectFacts ReadFacts()
        {
            return ProjectFacts.Read(folder);
        }

        /// <summary>
        /// Gives work a token that cancels after the limit or when the outer token cancels. If the
        /// outer token is not cancelled, any failure, the timeout included, returns null. Once the
        /// outer token is cancelled, the exception propagates. For example, a 7-second call under
        /// the 6-second limit returns null.
        /// </summary>
        internal async Task<T?> WithinAsync<T>(TimeSpan limit, Func<CancellationToken, Task<T>> work) where T : class
        {
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(token);
            timer.CancelAfter(limit);
            try
            {
                return await work(timer.Token);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                return null;
            }
        }

        internal Task<ConnectionStatus?> InspectAsync(Agent agent)
        {
            // The connection check gets 6 seconds and passes a null Guid to the engine.
            return this.WithinAsync(TimeSpan.FromSeconds(6.0), (CancellationToken t) => this.owner.engine.InspectConnectionAsync(agent, default(Guid?), t));
        }

        internal Task<AgentModels?> LoadModelsAsync(Agent agent)
        {
            // The model list gets 10 seconds and loads for this folder with refresh set to false.
            return this.WithinAsync(TimeSpan.FromSeconds(10.0), (CancellationToken t) => this.owner.engine.Catalog.LoadAsync(agent, default(Guid?), this.folder, refresh: false, t));
        }
    }

    private sealed class RecommendationScope
    {
        public MainWindow owner;

        public Guid? chat;

        public WorkflowTemplate template;

        public string figma;

        public string text;

        public string[] tried;

        public RecommendedFlow flow;

        internal async Task UseTemplateAsync()
        {
            // Does nothing if the user has moved to another chat since the suggestion, or if the
            // session is running.
            if (owner.currentSession?.Id != chat || owner.SessionIsRunning())
            {
                return;
            }

            owner.DropSuggestion();

            // A Figma-based template cannot be applied without a link, so the user is sent to the
            // templates dialog with a hint instead.
            if (template.NeedsFigma && figma.Length == 0)
            {
                owner.notice.Text = "Pick \u201c" + template.Name + "\u201d and paste your Figma link.";
                await owner.ShowTemplatesAsync();
                return;
            }

            // Replaces every stage with the template's stages. The project folder is filled from
            // the Figma link only when it is blank.
            owner.stages.Clear();
            owner.stages.AddRange(WorkflowTemplates.Apply(template, figma));
            if (template.NeedsFigma && string.IsNullOrWhiteSpace(owner.project.Text))
            {
                owner.project.Text = owner.EnsureDesignFolder(figma);
            }
            owner.sessionDirty = true;
            owner.RefreshStages();
            owner.FlushSession();
            owner.notice.Text = "Workflow \u201c" + template.Name + "\u201d is ready. Edit any stage in Stage configuration, then run it.";
        }

        internal Task DismissAsync()
        {
            owner.DropSuggestion();
            return Task.CompletedTask;
        }

        internal Task AskAgainAsync()
        {
            // Asks the server again with the same text, chat and list of tried entries.
            return owner.AskServerAsync(text, chat, tried);
        }

        internal async Task UseFlowAsync()
        {
            // The flow is applied only while the same chat is still selected. There is no
            // running-session check here.
            if (owner.currentSession?.Id == chat)
            {
                await owner.ApplyPelnotroFlowAsync(flow, text);
            }
        }
    }

    private sealed class TemplatesDialog
    {
        public ComboBox agentBox;

        public StackPanel cards;

        public ComboBox filter;

        public MainWindow owner;

        public Window dialog;

        public TextBox saveName;

        public ComboBox saveAudience;

        public TextBlock saveNotice;

        internal Agent? SelectedAgent()
        {
            // Index 0 means no agent is chosen, so null is returned. Other items are parsed from
            // their second space-separated word, so "X Y" parses "Y", and Enum.Parse throws if
            // that word is not an Agent name.
            if (agentBox.SelectedIndex > 0)
            {
                return Enum.Parse<Agent>(((string)agentBox.SelectedItem!).Split(' ', StringSplitOptions.None)[1]);
            }

            return null;
        }

        internal void Render()
        {
            // Rebuilds every card. The recommended-flow card appears only under "All", and only
            // when PelnotroFlowCard returns one.
            cards.Children.Clear();
            string selected = filter.SelectedItem as string ?? "All";
            if (selected == "All")
            {
                Control? control = owner.PelnotroFlowCard(dialog);
                if (control != null)
                {
                    cards.Children.Add(control);
                }
            }

            // Built-in templates come before stored ones. "All" keeps everything, "My templates"
            // keeps non-built-ins, and any other choice keeps templates whose Audience equals it.
            WorkflowTemplate[] templates = (from item in WorkflowTemplates.BuiltIn.Concat(owner.store.ReadTemplates()) where selected == "All" || (selected == "My templates" ? (!item.BuiltIn) : (item.Audience == selected)) select item).ToArray();
            if (templates.Length == 0)
            {
                cards.Children.Add(MainWindow.Text("Nothing here yet. Edit a workflow in Stage configuration, then save it below as your own template.", 13.0, MainWindow.Muted));
            }

            foreach (WorkflowTemplate template in templates)
            {
                // The link box is visible only for templates that need Figma, but its trimmed text
                // is always passed to Apply.
                TextBox link = new TextBox
                {
                    PlaceholderText = "https://www.figma.com/design/… (required)",
                    MaxLength = 2048,
                    IsVisible = template.NeedsFigma
                };
                TextBlock error = MainWindow.Text("", 12.0, Brush.Parse("#ED8D8E"));
                Expander expander = new Expander
                {
                    Header = "How it works",
                    Content = new TextBlock { Text = template.HowItWorks, TextWrapping = TextWrapping.Wrap, FontSize = 13.0, Margin = new Thickness(6.0, 4.0) }
                };
                // Applies the template with the chosen agent. An ArgumentException is shown in
                // this card's error line, and the dialog closes only on success.
                Button button = owner.Button("Use this workflow", delegate
                {
                    try
                    {
                        Stage[] applied = WorkflowTemplates.Apply(template, (link.Text ?? "").Trim(), SelectedAgent());
                        owner.stages.Clear();
                        owner.stages.AddRange(applied);
                        if (template.NeedsFigma && string.IsNullOrWhiteSpace(owner.project.Text))
                        {
                            owner.project.Text = owner.EnsureDesignFolder((link.Text ?? "").Trim());
                        }

                        owner.sessionDirty = true;
                        owner.RefreshStages();
                        owner.FlushSession();
                        owner.notice.Text = "Workflow \u201c" + template.Name + "\u201d is ready. Edit any stage in Stage configuration, then describe your task.";
                        dialog.Close();
                    }
                    catch (ArgumentException ex)
                    {
                        error.Text = ex.Message;
                    }
                    return Task.CompletedTask;
                });
                button.Classes.Add("primary");
                WrapPanel wrapPanel = MainWindow.Row(button);
                // Only user templates can be deleted. The list is rebuilt right after the delete.
                if (!template.BuiltIn)
                {
                    wrapPanel.Children.Add(owner.Button("Delete", delegate
                    {
                        owner.store.DeleteTemplate(template.Id);
                        Render();
                        return Task.CompletedTask;
                    }));
                }

                cards.Children.Add(MainWindow.Frame(MainWindow.Stack(8.0, MainWindow.Text(template.Name, 18.0, MainWindow.Accent), MainWindow.Text((template.BuiltIn ? "For " : "Yours · ") + template.Audience, 11.0, MainWindow.Muted), MainWindow.Text(template.Summary, 13.0), MainWindow.StageChips(template.Stages), expander, link, error, wrapPanel)));
            }
        }

        internal void FilterChanged(object? _, SelectionChangedEventArgs _2)
        {
            Render();
        }

        internal Task SaveAsync()
        {
            try
            {
                // With no audience selected, the template is saved for "Developer". On an
                // ArgumentException the typed name stays, so it can be corrected.
                owner.store.SaveTemplate(WorkflowTemplates.FromStages(saveName.Text ?? "", saveAudience.SelectedItem as string ?? "Developer", owner.stages.ToArray()));
                saveNotice.Text = "Saved. It now appears under “My templates”.";
                saveName.Text = "";
                // Switches the filter to the user's own templates so the new one is shown in the
                // rebuilt list.
                filter.SelectedItem = "My templates";
                Render();
            }
            catch (ArgumentException ex)
            {
                saveNotice.Text = ex.Message;
            }

            return Task.CompletedTask;
        }
    }

    private sealed class SessionLink
    {
        public Guid id;

        public MainWindow owner;

        internal Task OpenAsync()
        {
            owner.SwitchSession(id);
            return Task.CompletedTask;
        }
    }

    private sealed partial class ChatActions
    {
        public MainWindow owner;

        public ContextMenu projectMenu;

        public Button more;

        internal async void NewWorktreeChat(object? _, RoutedEventArgs _2)
        {
            // An async void event handler: the work runs through GuardAsync on the window.
            await owner.GuardAsync(owner.CreateWorktreeChatAsync);
        }

        internal Task DeleteChatAsync()
        {
            // With no current chat this returns a completed task and does nothing.
            ChatSession? session = owner.currentSession;
            if (session == null)
            {
                return Task.CompletedTask;
            }

            return owner.DeleteChatAsync(session.Id);
        }

        internal Task RemoveProjectAsync()
        {
            ChatSession? session = owner.currentSession;
            if (session == null)
            {
                return Task.CompletedTask;
            }

            // Removes the project whose root is derived from the current chat's settings.
            return owner.RemoveProjectAsync(ChatProjects.Root(session.Settings));
        }

        internal void OpenProjectMenu(object? _, RoutedEventArgs _2)
        {
            // The project menu opens anchored to the "more" button.
            projectMenu.Open(more);
        }

        internal void StopSession(object? _, RoutedEventArgs _2)
        {
            owner.StopSelectedSession();
        }
    }
}
