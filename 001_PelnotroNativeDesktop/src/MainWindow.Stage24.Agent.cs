#pragma warning disable CS1591, SpawnAgentNative001
using Avalonia.Controls;
using Avalonia.Threading;
using Pelnotro.Native;
namespace Pelnotro.Native.Desktop;
internal sealed partial class MainWindow
{
    /// <summary>
    /// Holds the state of one agent approval, question or form dialog. reply stays null unless the
    /// user accepts or submits.
    /// </summary>
    private sealed class AgentRequestScope
    {
        public AgentRequest request = null!;
        public CancellationToken token;
        public object? reply;
        public Window dialog = null!;
        public MainWindow window = null!;
        public Dictionary<string, Func<string>> questions = null!;

        internal bool IsRequestedSession(ChatSession item) => item.Id == request.ConversationId;

        internal bool IsRequestedProfile(AccountProfile item) => item.Id == request.ProfileId;

        internal Task Accept()
        {
            // A request that was cancelled while the dialog was open throws here and is not
            // accepted.
            token.ThrowIfCancellationRequested();
            reply = ApprovalGrants.Accept();
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task AllowSometimes()
        {
            token.ThrowIfCancellationRequested();
            // The second argument marks a one-time grant (AllowOnce) versus a repeated grant
            // (AllowSometimes). The permission settings view is then refreshed.
            window.approvalGrants.Allow(request, false);
            window.RefreshPermissionSettings();
            reply = ApprovalGrants.Accept();
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task AllowOnce()
        {
            token.ThrowIfCancellationRequested();
            window.approvalGrants.Allow(request, true);
            window.RefreshPermissionSettings();
            reply = ApprovalGrants.Accept();
            dialog.Close();
            return Task.CompletedTask;
        }

        internal Task SubmitAnswers()
        {
            // The dialog stays open until every question has a non-blank answer.
            if (questions.Values.Any(read => string.IsNullOrWhiteSpace(read())))
                return Task.CompletedTask;
            // Each question id maps to a single-element answers array.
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
            // Posted to the UI thread, so it can be called from a cancellation callback on any
            // thread.
            Dispatcher.UIThread.Post(() => dialog.Close());
        }
    }
}
#pragma warning restore CS1591
