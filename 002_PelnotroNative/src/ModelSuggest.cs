/*
 * Asks the PELNOTRO cloud service to choose a built-in workflow template for a task, and turns
 * every outcome into a Suggestion. AskAsync shortens the task with Cut and sends it under a time
 * limit, then maps the returned id onto WorkflowTemplates.BuiltIn. Failures yield a null template
 * with a user-facing message in Problem.
 */
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

/// <summary>A curated template suggestion, with no effect until the user accepts it.</summary>
public sealed record Suggestion(WorkflowTemplate Template, string Problem, string Reason = "");

/// <summary>Optional task context. The client never sends paths, code, files, or history.</summary>
public sealed record SuggestContext(string Source, string ItemType, string Title,
    string[] Stack, bool? HasTests, bool? HasWebUi);

public static class ModelSuggest
{
    public const string Unavailable = "Suggestion unavailable. Your workflow is unchanged.";
    const int MaxTask = 8000;

    public static string Cut(string task)
    {
        if (task.Length <= MaxTask) return task;
        var keep = MaxTask - 3;
        // Keeps the first 4000 characters, or 3999 if the cut would split a surrogate pair. For a
        // 10000-character task the tail then starts at 6003, and 4000 + 3 + 3997 gives exactly
        // 8000.
        var head = task[..(char.IsHighSurrogate(task[MaxTask / 2 - 1]) ? MaxTask / 2 - 1 : MaxTask / 2)];
        var start = task.Length - (keep - head.Length);
        // Skips a leading low surrogate so the tail never begins in the middle of a pair.
        if (char.IsLowSurrogate(task[start])) start++;
        return head + "\n…\n" + task[start..];
    }

    /// <summary>
    /// Trailing sentence punctuation is trimmed before validation, and an empty string is returned
    /// when no link passes FigmaTools.ValidUrl.
    /// </summary>
    public static string FigmaLink(string task) =>
        Regex.Matches(task, "https://[^\\s<>()\\[\\]\"']+").Select(match =>
            match.Value.TrimEnd('.', ',', ';', ':', '!', '?')).FirstOrDefault(FigmaTools.ValidUrl) ?? "";

    public static async Task<Suggestion> AskAsync(PelnotroCloud cloud, string task, CancellationToken token,
        TimeSpan? timeout = null, SuggestContext? context = null,
        IReadOnlyCollection<string>? exclude = null)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The limit defaults to ten seconds, and the linked source also cancels whenever the
        // caller's token does.
        limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));
        try
        {
            var secret = cloud.Secret;
            if (secret is null) return new Suggestion(null!, Unavailable);
            var (id, reason) = await cloud.Client().SuggestWorkflowAsync(
                secret, Cut(task.Trim()), context, exclude, limit.Token);
            // A cancellation by the caller that raced the reply still propagates.
            token.ThrowIfCancellationRequested();
            var template = WorkflowTemplates.BuiltIn.FirstOrDefault(item => item.Id == id);
            if (template is null) return new Suggestion(null!, Unavailable);
            // The model's reason is clipped to at most 300 characters.
            return new Suggestion(template, "", reason is { Length: > 300 } value ? value[..300] : reason);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new Suggestion(null!, Unavailable);
        }
        catch (PelnotroCloudException error)
        {
            var message = error.Code switch
            {
                "feature_not_available" => "PELNOTRO suggestions are not in your plan.",
                "quota_exceeded" => "You have used this month's PELNOTRO suggestions.",
                _ => Unavailable,
            };
            return new Suggestion(null!, message);
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidOperationException or ArgumentException)
        {
            return new Suggestion(null!, Unavailable);
        }
    }
}
