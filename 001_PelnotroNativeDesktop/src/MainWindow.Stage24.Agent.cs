/*
 * Shows the dialog for a request that a running agent makes to the user and turns the user's
 * answer into the reply. A browser-tool permission that was already granted is answered at once.
 * Otherwise the request's JSON parameters decide the layout: permission buttons, a list of
 * questions, a form built from a schema, or a plain accept or decline. The buttons of an
 * AgentRequestScope, or of a FormSubmission for forms, set the reply and close the dialog.
 * ShowAgentRequestAsync then returns that reply unless the token was cancelled.
 */
#pragma warning disable CS1591, SpawnAgentNative001
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Pelnotro.Native;
namespace Pelnotro.Native.Desktop;
internal sealed partial class MainWindow
{
    private sealed class AgentRequestScope
    {
        /// <summary>
        /// The request's parameters, conversation, profile and project supply both the dialog's
        /// contents and the permission grants.
        /// </summary>
        public AgentRequest request = null!;
        public CancellationToken token;
        /// <summary>
        /// Stays null unless a button accepts or answers the request. Closing the dialog any other
        /// way therefore declines it.
        /// </summary>
        public object? reply;
        public Window dialog = null!;
        public MainWindow window = null!;
        /// <summary>
        /// Maps each question id to a reader of its input, so the answers are collected when Answer
        /// is pressed.
        /// </summary>
        public Dictionary<string, Func<string>> questions = null!;

        internal bool IsRequestedSession(ChatSession item) => item.Id == request.ConversationId;

        internal bool IsRequestedProfile(AccountProfile item) => item.Id == request.ProfileId;

        internal Task Accept()
        {
            // A run that was stopped while the dialog was open throws here instead of accepting.
            token.ThrowIfCancellationRequested();
            reply = ApprovalGrants.Accept();
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task AllowForChat()
        {
            token.ThrowIfCancellationRequested();
            // The second argument is "always": false saves a grant for this chat only, true one
            // for the project in every chat. The permission settings view is then refreshed.
            window.approvalGrants.Allow(request, false);
            window.RefreshPermissionSettings();
            reply = ApprovalGrants.Accept();
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task AllowAlways()
        {
            token.ThrowIfCancellationRequested();
            // Saves a grant for the project in every chat.
            window.approvalGrants.Allow(request, true);
            window.RefreshPermissionSettings();
            reply = ApprovalGrants.Accept();
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task SubmitAnswers()
        {
            // Any blank answer leaves the dialog open and sets no reply.
            if (questions.Values.Any(read => string.IsNullOrWhiteSpace(read())))
                return Task.CompletedTask;
            // For example, the question "q1" answered "yes" gives { answers: { q1: { answers:
            // ["yes"] } } }.
            reply = new
            {
                answers = questions.ToDictionary(
                    pair => pair.Key,
                    pair => new { answers = new[] { pair.Value() } })
            };
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task AcceptAction()
        {
            // Used for requests that are neither permissions, questions nor forms.
            reply = new { action = "accept" };
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task Close()
        {
            dialog.Close();
            return Task.CompletedTask;
        }

        internal void CloseOnUiThread()
        {
            // The token's callback can run off the UI thread, so the close is posted to the UI
            // thread.
            Dispatcher.UIThread.Post(() => dialog.Close());
        }
    }

    /// <summary>
    /// The dialog behind ProcessRunner.RequestUserAsync. A remembered browser-tool permission is
    /// answered without asking; otherwise the agent's approval, questions or form are shown. The
    /// reply stays null when the dialog is closed without accepting.
    /// </summary>
    private async Task<object> ShowAgentRequestAsync(AgentRequest request, CancellationToken token)
    {
        // A permission that was remembered earlier is accepted without showing the dialog.
        if (approvalGrants.Allows(request)) return ApprovalGrants.Accept();
        var scope = new AgentRequestScope
        {
            request = request, token = token, window = this, questions = [],
            dialog = new Window { Title = "Agent request", Width = 640, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner }
        };
        var parameters = request.Parameters;
        // Returns "" when the value is not an object, or when the property is missing or not a
        // string.
        static string Read(JsonElement value, string property) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var field) && field.ValueKind == JsonValueKind.String ? field.GetString() ?? "" : "";
        // The chat title and account name fall back to "No chat" and the default account label
        // when they are not found.
        var chat = store.ReadSessions().FirstOrDefault(scope.IsRequestedSession)?.Title ?? "No chat";
        var account = store.ReadProfiles().FirstOrDefault(scope.IsRequestedProfile)?.Name ?? AccountProfiles.DefaultLabel;
        var body = Stack(10, Text("The agent asks", 17, Accent), Text($"{chat} · {request.Project} · {account}", 11, Muted));
        if (Read(parameters, "message") is { Length: > 0 } message) body.Children.Add(Text(message, 13));
        if (ApprovalGrants.BrowserTool(request, out _))
            body.Children.Add(Row(Button("Allow once", scope.Accept), Button("Allow in this chat", scope.AllowForChat), Button("Always allow in this project", scope.AllowAlways), Button("Deny", scope.Close)));
        else if (parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("questions", out var questions) && questions.ValueKind == JsonValueKind.Array)
        {
            // Questions with options are picked from a list, the others are typed.
            foreach (var question in questions.EnumerateArray())
            {
                body.Children.Add(Text((Read(question, "header") is { Length: > 0 } header ? header + " · " : "") + Read(question, "question"), 13));
                Control input;
                if (question.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array && options.GetArrayLength() > 0)
                {
                    var choice = new ComboBox { ItemsSource = options.EnumerateArray().Select(option => Read(option, "label")).ToArray(), MinWidth = 320 };
                    // Answers are keyed by the question's id. A missing id becomes "", and
                    // questions with the same id share the last input.
                    scope.questions[Read(question, "id")] = new ChoiceAnswer { choice = choice }.Read;
                    input = choice;
                }
                else
                {
                    var text = new TextBox { MinWidth = 320 };
                    scope.questions[Read(question, "id")] = new TextAnswer { input = text }.Read;
                    input = text;
                }
                body.Children.Add(input);
            }
            body.Children.Add(Row(Button("Answer", scope.SubmitAnswers), Button("Cancel", scope.Close)));
        }
        else if (parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("requestedSchema", out var schema) && schema.ValueKind == JsonValueKind.Object)
        {
            // A form: true/false fields are checkboxes, fields with listed values are pick lists,
            // the rest are text.
            var form = new FormSubmission { schema = schema, fields = [], scope = scope };
            if (schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
                foreach (var property in properties.EnumerateObject())
                {
                    // A field without a title is labelled by its property name.
                    var label = Read(property.Value, "title") is { Length: > 0 } title ? title : property.Name;
                    if (Read(property.Value, "type") == "boolean")
                    {
                        var check = new CheckBox { Content = label };
                        form.fields[property.Name] = new CheckField { check = check }.Read;
                        body.Children.Add(check);
                        continue;
                    }
                    body.Children.Add(Text(label, 12, Muted));
                    if (property.Value.TryGetProperty("enum", out var values) && values.ValueKind == JsonValueKind.Array)
                    {
                        // Listed values of any JSON kind are shown as text.
                        var select = new ComboBox { ItemsSource = values.EnumerateArray().Select(value => value.ToString()).ToArray(), MinWidth = 320 };
                        form.fields[property.Name] = new SelectField { select = select }.Read;
                        body.Children.Add(select);
                    }
                    else
                    {
                        var text = new TextBox { MinWidth = 320 };
                        form.fields[property.Name] = new TextField { input = text }.Read;
                        body.Children.Add(text);
                    }
                }
            body.Children.Add(Row(Button("Accept", form.Submit), Button("Decline", scope.Close)));
        }
        else
        {
            // Anything else, such as a page to open, is shown as the agent sent it.
            body.Children.Add(Text(request.Method + (Read(parameters, "url") is { Length: > 0 } url ? " · " + url : ""), 12, Muted));
            body.Children.Add(Row(Button("Accept", scope.AcceptAction), Button("Decline", scope.Close)));
        }
        body.Margin = new Thickness(18);
        scope.dialog.Content = new ScrollViewer { Content = body };
        // A run that stops while the dialog is open closes it; its answer is then not sent.
        using var registration = token.Register(scope.CloseOnUiThread);
        await scope.dialog.ShowDialog(this);
        // A cancelled run throws even if the user answered, so its reply is not returned.
        token.ThrowIfCancellationRequested();
        return scope.reply!;
    }
}
#pragma warning restore CS1591
