using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

// Jira Cloud or Data Center. A browser sign-in goes through Atlassian's gateway for the site's
// cloud id; a pasted token talks to the site's own address.
internal sealed class JiraClient(HttpClient http, TrackerConnection connection, Func<CancellationToken, Task<TrackerCredential>> credential) : TrackerHttp(http, credential), ITrackerClient
{
    /// <summary>A project key, a dash and the number, so a parsed key never carries a path into the request.</summary>
    private static readonly Regex Key = new(@"^([A-Za-z][A-Za-z0-9_]{0,49}-\d{1,9})$", RegexOptions.Compiled);
    private readonly TrackerConnection connection = connection;

    /// <summary>Cloud (a browser sign-in, or a token with its e-mail) speaks API version 3 with
    /// Atlassian Document Format; Data Center personal access tokens speak version 2 with plain text.</summary>
    private bool Cloud => connection.CloudId.Length > 0 || connection.Email.Length > 0;

    private string Api => (connection.Auth == TrackerAuth.Browser && connection.CloudId.Length > 0
        ? "https://api.atlassian.com/ex/jira/" + Uri.EscapeDataString(connection.CloudId)
        : connection.BaseUrl) + (Cloud ? "/rest/api/3" : "/rest/api/2");

    protected override void Authorize(HttpRequestMessage request, TrackerCredential credential)
        => request.Headers.Authorization = connection.Auth == TrackerAuth.ApiToken && connection.Email.Length > 0
            ? new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(connection.Email + ":" + credential.AccessToken)))
            : new AuthenticationHeaderValue("Bearer", credential.AccessToken);

    // Accept ABC-123 or paste a /browse/ABC-123 link (or a board link with selectedIssue=ABC-123).
    private static string Parse(string key)
    {
        key = key.Trim();
        if (Uri.TryCreate(key, UriKind.Absolute, out Uri? uri))
            key = Regex.Match(uri.Query, @"selectedIssue=([^&]+)") is { Success: true } selected
                ? Uri.UnescapeDataString(selected.Groups[1].Value)
                : uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is [.., "browse", { } browsed] ? browsed : "";
        var m = Key.Match(key);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : throw new TrackerException("Enter an issue as ABC-123 or paste its link.");
    }

    private string Path(string key) => Api + "/issue/" + Parse(key);

    private TrackerItem Item(JsonElement issue, bool withDescription)
    {
        var fields = Obj(issue, "fields");
        var key = Str(issue, "key");
        var project = Obj(fields, "project");
        return new(key, Str(fields, "summary"), connection.BaseUrl + "/browse/" + key, Str(Obj(fields, "status"), "name"),
            withDescription ? Clip(Text(Obj(fields, "description")), 20000) : "",
            Str(project, "name") is { Length: > 0 } name ? name : Str(project, "key"), Str(Obj(fields, "issuetype"), "name"));
    }

    /// <summary>Plain text of a version 2 string or a version 3 document: its text nodes, a line per block.</summary>
    private static string Text(JsonElement node) => node.ValueKind switch
    {
        JsonValueKind.String => node.GetString()!,
        JsonValueKind.Object when Str(node, "type") == "text" => Str(node, "text"),
        JsonValueKind.Object when Str(node, "type") == "hardBreak" => "\n",
        JsonValueKind.Object when Obj(node, "content") is { ValueKind: JsonValueKind.Array } content
            => string.Join(Str(node, "type") is "paragraph" or "heading" or "codeBlock" ? "" : "\n", content.EnumerateArray().Select(Text)),
        _ => "",
    };

    /// <summary>A comment body: one paragraph per line for version 3, the text as is for version 2.</summary>
    private object Body(string text) => Cloud
        ? new
        {
            type = "doc", version = 1,
            content = text.Split('\n').Select(line => line.Length == 0
                ? (object)new { type = "paragraph" }
                : new { type = "paragraph", content = new[] { new { type = "text", text = line } } }).ToArray(),
        }
        : text;

    public async Task<string> WhoAmIAsync(CancellationToken token)
    {
        var me = await SendAsync(HttpMethod.Get, Api + "/myself", token: token);
        // Cloud may hide the e-mail; Data Center names the user by login.
        return new[] { Str(me, "emailAddress"), Str(me, "name"), Str(me, "displayName") }.FirstOrDefault(value => value.Length > 0) ?? "";
    }

    public async Task<TrackerItem[]> SearchAsync(string query, CancellationToken token)
    {
        query = query.Trim();
        if (Key.IsMatch(query) || query.Contains("/browse/") || query.Contains("selectedIssue="))
            return [await GetAsync(query, token)];
        // Like the other trackers, only unresolved issues: the user's own for an empty query,
        // otherwise any the account can see whose text matches.
        var jql = (query.Length == 0 ? "assignee = currentUser()" : "text ~ \"" + query.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
            + " AND statusCategory != Done ORDER BY updated DESC";
        // Cloud retired /search for /search/jql; Data Center has only /search.
        var found = await SendAsync(HttpMethod.Get, Api + (Cloud ? "/search/jql" : "/search") + "?maxResults=25&fields=summary,status,issuetype,project&jql="
            + Uri.EscapeDataString(jql), token: token);
        return Obj(found, "issues") is { ValueKind: JsonValueKind.Array } issues ? [.. issues.EnumerateArray().Select(issue => Item(issue, false))] : [];
    }

    public async Task<TrackerItem> GetAsync(string key, CancellationToken token)
        => Item(await SendAsync(HttpMethod.Get, Path(key) + "?fields=summary,status,issuetype,project,description", token: token), true);

    public Task CommentAsync(string key, string text, CancellationToken token)
        => SendAsync(HttpMethod.Post, Path(key) + "/comment", Json(new { body = Body(Clip(text, 30000)) }), token);

    public async Task<TrackerMove[]> MovesAsync(string key, CancellationToken token)
    {
        var found = await SendAsync(HttpMethod.Get, Path(key) + "/transitions", token: token);
        return Obj(found, "transitions") is { ValueKind: JsonValueKind.Array } transitions
            ? [.. transitions.EnumerateArray().Select(move => new TrackerMove(Str(move, "id"), Str(move, "name")))]
            : [];
    }

    public Task MoveAsync(string key, string moveId, CancellationToken token)
        => moveId.Length > 0 && moveId.All(char.IsAsciiDigit)
            ? SendAsync(HttpMethod.Post, Path(key) + "/transitions", Json(new { transition = new { id = moveId } }), token)
            : throw new TrackerException("Unknown Jira transition.");
}
