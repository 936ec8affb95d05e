using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// An issue tracker the user links — Jira, Redmine, Bugzilla and friends. Like a
/// repository, the password never sits in this record: the secret lives in the chosen
/// backend under <c>SecretKey</c>, so this is plain data.
/// </summary>
/// <param name="Id">Stable identifier; doubles as the secret key's suffix.</param>
/// <param name="Kind">Which tracker this is, so the UI can label and probe it.</param>
/// <param name="Name">What the user calls this tracker, since "jira" alone tells them little.</param>
/// <param name="Auth">How callers authenticate — every tracker has its own idea of this.</param>
/// <param name="BaseUrl">The tracker's root, e.g. <c>https://yoursite.atlassian.net</c>.</param>
/// <param name="Account">The login / e-mail the credential belongs to, when there is one.</param>
/// <param name="Created">When it was linked.</param>
public sealed record TrackerConnection(Guid Id, TrackerKind Kind, string Name, TrackerAuth Auth,
    string BaseUrl, string Account, DateTimeOffset Created)
{
    /// <summary>Atlassian's site identifier, needed to call the Jira API.</summary>
    public string CloudId { get; init; } = "";

    /// <summary>The account e-mail Jira pairs with the token. Kept beside the token
    /// rather than as its username, which renders scoped tokens' usernames as an opaque uuid.</summary>
    public string Email { get; init; } = "";

    /// <summary>The secret backend's key for this tracker's credential.</summary>
    public string SecretKey => "tracker-" + Id.ToString("N");

    /// <summary>What to show wherever the tracker is listed.</summary>
    public string Title => Name.Length > 0 ? Name : Trackers.Label(Kind);
}

/// <summary>
/// One tracker's credential — what the secret backend actually holds. Shaped as a
/// whole rather than a bare string because every tracker needs a different number of
/// them: Atlassian hands out a token alongside its refresh token and its expiry, Bugzilla
/// is satisfied by a single key, and a generic list can carry neither.
/// </summary>
/// <param name="AccessToken">The bearer token, or API key for Redmine and Bugzilla.</param>
/// <param name="RefreshToken">For OAuth trackers; empty where tokens do not expire.</param>
/// <param name="ExpiresAt">When <c>AccessToken</c> stops working; <c>null</c> when it does not lapse.</param>
/// <param name="ApiKey">The account API key, kept separately from the OAuth token that is
/// also stored here.</param>
public sealed record TrackerCredential(string AccessToken, string RefreshToken = "",
    DateTimeOffset? ExpiresAt = null, string ApiKey = "");

/// <summary>
/// A work item — an issue, a bug, a card — from any tracker. One shape, because the UI
/// lists them together and a tab does not care which tracker it came from; the fields a
/// given tracker has no equivalent for are simply empty.
/// </summary>
/// <param name="Key">The tracker's own display key, e.g. <c>PROJ-42</c> or a bug number.</param>
/// <param name="Title">One-line summary.</param>
/// <param name="Url">The item in the tracker's own web UI — the thing to open.</param>
/// <param name="Status">Its current state, as the tracker names it.</param>
/// <param name="Description">The body text, rendered client-side through the markup
/// pipeline: Atlassian Document Format is not something a browser draws.</param>
/// <param name="Container">The board, category, or product the item lives in, for grouping.</param>
/// <param name="Type">The kind of item — story, bug, task — where the tracker has one.</param>
public sealed record TrackerItem(string Key, string Title, string Url, string Status,
    string Description = "", string Container = "", string Type = "");

/// <summary>
/// One place a tracker item can move to. On Jira these are the transitions of a workflow
/// and depend on the issue's current status, so they are fetched per item.
/// </summary>
public sealed record TrackerMove(string Id, string Name);

/// <summary>
/// A tracker item attached to a review, flattened to what a review needs, plus the
/// tracker it came from — a single packet can hold items from several trackers at once.
/// </summary>
/// <param name="Connection">The tracker the item came from.</param>
/// <param name="Key">The tracker's own key, <c>PROJ-42</c>.</param>
/// <param name="Title">One-line summary.</param>
/// <param name="Url">The item in its own web UI.</param>
/// <param name="Type">The kind of item, where the tracker has one.</param>
public sealed record TrackerLink(Guid Connection, string Key, string Title, string Url,
    string Type = "");

/// <summary>
/// Trackers reject a request with an HTTP status, but messages read better than status
/// codes when one reaches the tab — so this carries the status for logging and the reason
/// for the user. <c>Status</c> is zero where the failure was not an HTTP response at all.
/// </summary>
public sealed class TrackerException(string message, HttpStatusCode status = 0) : InvalidOperationException(message)
{
    /// <summary>The HTTP status, where there was one.</summary>
    public HttpStatusCode Status { get; } = status;
}

/// <summary>What each tracker kind is called, where it lives and how its addresses are checked.</summary>
public static class Trackers
{
    public static string Label(TrackerKind kind) => kind switch
    {
        TrackerKind.Jira => "Jira",
        TrackerKind.Trello => "Trello",
        TrackerKind.GitHub => "GitHub",
        _ => "GitLab",
    };

    /// <summary>The provider id the PELNOTRO cloud broker signs in and refreshes under.</summary>
    public static string CloudId(TrackerKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The public site of a kind; Jira has none, every site is the customer's own.</summary>
    public static string DefaultBaseUrl(TrackerKind kind) => kind switch
    {
        TrackerKind.Jira => "",
        TrackerKind.Trello => "https://trello.com",
        TrackerKind.GitHub => "https://github.com",
        _ => "https://gitlab.com",
    };

    /// <summary>
    /// Accepts only an absolute https address (plain http for a loopback host), with no embedded
    /// credentials and no query. The path is kept, without a trailing slash, for servers under a context path.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0)
            throw new ArgumentException("Enter the tracker's https address, for example https://acme.atlassian.net.");
        var isLoopback = uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host == "localhost");
        if (uri.Scheme != Uri.UriSchemeHttps && !isLoopback)
            throw new ArgumentException("The tracker address must use https.");
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// The kind of a GitHub or GitLab issue: GitHub's issue type, GitLab's issue_type, or else the
    /// first label that names one; "" when nothing does.
    /// </summary>
    public static string ItemType(JsonElement issue)
    {
        if (issue.ValueKind != JsonValueKind.Object) return "";
        if (issue.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.Object
            && type.TryGetProperty("name", out var typeName) && typeName.ValueKind == JsonValueKind.String)
            return typeName.GetString()!;
        if (AgentCli.ReadString(issue, "issue_type") is { Length: > 0 } gitLabType and not "issue") return gitLabType;
        if (!issue.TryGetProperty("labels", out var labels) || labels.ValueKind != JsonValueKind.Array) return "";
        // GitHub labels are objects with a name, GitLab's are plain strings.
        return labels.EnumerateArray()
            .Select(label => label.ValueKind == JsonValueKind.String ? label.GetString() : AgentCli.ReadString(label, "name"))
            .FirstOrDefault(name => name?.ToLowerInvariant() is "bug" or "feature" or "enhancement" or "task" or "story" or "documentation") ?? "";
    }

    /// <summary>Where the user creates the token the API-token method asks for.</summary>
    public static string TokenPage(TrackerKind kind, string baseUrl = "") => kind switch
    {
        TrackerKind.Jira when baseUrl.Length > 0 && !baseUrl.Contains(".atlassian.net", StringComparison.OrdinalIgnoreCase)
            => baseUrl + "/secure/ViewProfile.jspa?selectedTab=com.atlassian.pats.pats-plugin:jira-user-personal-access-tokens",
        TrackerKind.Jira => "https://id.atlassian.com/manage-profile/security/api-tokens",
        TrackerKind.Trello => "https://trello.com/power-ups/admin/",
        TrackerKind.GitHub => (baseUrl.Length > 0 ? baseUrl : DefaultBaseUrl(kind)) + "/settings/personal-access-tokens/new",
        _ => (baseUrl.Length > 0 ? baseUrl : DefaultBaseUrl(kind)) + "/-/user_settings/personal_access_tokens",
    };

    /// <summary>One line on what the API-token method of a kind needs.</summary>
    public static string ApiKindNote(TrackerKind kind) => kind switch
    {
        TrackerKind.Jira => "Jira takes an API token with its Atlassian e-mail (Cloud) or a personal access token (Data Center).",
        TrackerKind.Trello => "Trello takes a Power-Up API key and a token created for it.",
        TrackerKind.GitHub => "GitHub takes a fine-grained personal access token with Issues read and write.",
        _ => "GitLab takes a personal access token with the api scope.",
    };

    /// <summary>A plain-text account of a run, to post back to the item it worked on.</summary>
    public static string RunSummary(WorkflowRun run)
    {
        var lines = new List<string> { $"PELNOTRO Agents Hub run: {run.Status}", "Task: " + run.Task.Trim().Split('\n')[0].Trim() };
        if (run.Detail.Length > 0) lines.Add(run.Detail.Trim());
        foreach (var stage in run.Completed)
            lines.Add($"- {stage.Name} ({stage.Agent}): {stage.Changes.Length} file(s) changed");
        var files = run.Completed.SelectMany(stage => stage.Changes).Select(change => change.Path).Distinct().ToArray();
        if (files.Length > 0)
            lines.Add("Files: " + string.Join(", ", files.Take(30)) + (files.Length > 30 ? $" and {files.Length - 30} more" : ""));
        if (run.Outcome is { IsEmpty: false } outcome) lines.Add(outcome.Describe(0));
        if (run.Completed.LastOrDefault() is { Report.Length: > 0 } last)
            lines.Add("Last report:\n" + (last.Report.Length > 8000 ? last.Report[..8000] + "…" : last.Report.Trim()));
        return string.Join("\n", lines);
    }
}
