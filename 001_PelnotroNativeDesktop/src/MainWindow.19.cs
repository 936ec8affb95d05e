/*
 * Two window flows that await a background pick or a user answer and then change shared window
 * state. PickTeamSuggestionAsync stores its own CancellationTokenSource in suggestRequest, shows a
 * status card, then awaits the pick and a flow build. After each await it checks that the request
 * is not cancelled and the current chat is unchanged before showing anything. RemoveAccountAsync
 * finds a profile and refuses while a run uses it. Once the user confirms, it deletes the profile,
 * clears it from the in-memory stages and rereads the current session before refreshing the UI.
 */
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Pelnotro.Native;
using Animation = Avalonia.Animation.Animation;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.Platform;
using AColor = Avalonia.Media.Color;
using AStackPanel = Avalonia.Controls.StackPanel;
using AOrientation = Avalonia.Layout.Orientation;
using ACursor = Avalonia.Input.Cursor;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Asks for a team recommendation for the task text of one chat and shows the
    /// result as a card, unless the chat or the task changed in the meantime.
    /// </summary>
    private async Task PickTeamSuggestionAsync(Guid? chat, string text, Func<CancellationToken, Task<Suggestion>> pick, string[] tried)
    {
        // Returns before any UI change if the user has switched chats, edited the task text, or a
        // run is in progress. A null task text is compared as empty.
        if (currentSession?.Id != chat || (task.Text ?? "") != text || SessionIsRunning())
        {
            return;
        }

        DropSuggestion();
        var request = new CancellationTokenSource();
        // This field marks which request is current. The finally block clears it only while it
        // still holds this instance, so a newer request that replaced it is left alone.
        suggestRequest = request;
        suggestedFor = text;
        ShowSuggestion(Text("Asking PELNOTRO…", 12, Muted));
        RefreshSuggestButton();
        try
        {
            try
            {
                Suggestion suggestion = await pick(request.Token);
                // The chat can change, or the request be cancelled, while the pick runs, so a
                // stale result is dropped without showing anything.
                if (request.IsCancellationRequested || currentSession?.Id != chat)
                {
                    return;
                }

                WorkflowTemplate? template = suggestion.Template;
                if (template is null)
                {
                    // With no template, the card shows the suggestion's Problem text and a Close
                    // button that drops the card.
                    ShowSuggestion(Row(Text(suggestion.Problem, 12, Muted), Button("Close", () => { DropSuggestion(); return Task.CompletedTask; })));
                    return;
                }

                ShowSuggestion(Text($"Preparing PELNOTRO's flow for “{template.Name}”…", 12, Muted));
                RecommendedFlow? recommended = null;
                try
                {
                    // Build errors other than cancellation are swallowed, so the card still shows,
                    // with recommended left null.
                    recommended = await BuildFlowAsync(template, text, request.Token);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // A flow that fails to build leaves the card without one.
                }

                if (request.IsCancellationRequested || currentSession?.Id != chat)
                {
                    return;
                }

                if (recommended is not null)
                {
                    // The flow is stored together with the chat and task text it was built for.
                    pelnotroFlow = recommended;
                    pelnotroFlowChat = chat;
                    pelnotroFlowTask = text;
                }

                // The card gets a new array, the tried ids plus this template's id; for example,
                // tried [a] becomes [a, id].
                ShowSuggestion(SuggestionCard(template, recommended, suggestion.Reason, text, chat, [.. tried, template.Id]));
            }
            catch (OperationCanceledException) // superseded by a new request, or Cancel-ed
            {
            }
        }
        finally
        {
            if (suggestRequest == request)
            {
                suggestRequest = null;
            }

            // This runs on every exit path, including the early returns and cancellation.
            request.Dispose();
            RefreshSuggestButton();
        }
    }

    private async Task RemoveAccountAsync(Guid id, Agent provider, Action refresh, Action<string> report)
    {
        var scope = new AccountScope { id = id, owner = this };
        // If no profile matches, the caller's list is only refreshed.
        AccountProfile? profile = store.ReadProfiles().FirstOrDefault(scope.IsAccount);
        if (profile is null)
        {
            refresh();
            return;
        }

        // Removal is refused before the confirmation dialog if any run matches the account.
        if (runs.Any(scope.IsActiveRunUsingAccount))
        {
            report($"“{profile.Name}” is used by a running chat. Stop that run first.");
            return;
        }

        // Agents not listed fall back to the enum's name.
        string providerName = provider switch
        {
            Agent.Claude => "Claude Code",
            Agent.Kilo => "Kilo Code",
            Agent.Gemini => "Gemini CLI",
            _ => provider.ToString(),
        };
        bool confirmed = await ConfirmAsync(
            $"Remove the {providerName} account “{profile.Name}”?",
            "PELNOTRO deletes this profile and its private sign-in folder on this computer, so the provider login stored for it is removed too. Workflow stages that used it switch to the default CLI account. Your provider account itself is not deleted, and your default CLI sign-in is not touched.",
            "Remove account",
            null,
            true);
        if (!confirmed)
        {
            return;
        }

        // The profile is deleted only after confirmation. Stages that referenced the id are then
        // replaced with copies whose ProfileId is null.
        store.DeleteProfile(id);
        for (int index = 0; index < stages.Count; index++)
        {
            if (stages[index].ProfileId == id)
            {
                stages[index] = stages[index] with { ProfileId = null };
            }
        }

        if (currentSession is not null)
        {
            // The session is reread from the store after the delete. If no session there matches,
            // the in-memory one is kept.
            currentSession = store.ReadSessions().FirstOrDefault(scope.IsCurrentSession) ?? currentSession;
        }

        refresh();
        ShowStageEditor();
        report($"Removed “{profile.Name}”.");
    }
}
