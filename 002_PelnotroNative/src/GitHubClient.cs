/*
 * Wraps the GitHub REST issues API behind ITrackerClient, using the HTTP sending inherited from
 * TrackerHttp. Every issue operation first turns the user's key or pasted link into owner, repo
 * and number through Parse, then builds the issue URL from Api with Path. SearchAsync picks one of
 * three routes: an exact key or issue link becomes a single fetch, an empty query lists assigned
 * open issues, and any other text goes to the search endpoint. MovesAsync reads the issue's
 * current state and offers only the move ids that MoveAsync accepts.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

// GitHub issues. Per-install URL arrives through the options; api.github.com when none.
internal sealed class GitHubClient(HttpClient http, TrackerConnection connection, Func<CancellationToken, Task<TrackerCredential>> credential) : TrackerHttp(http, credential), ITrackerClient
{
    /// <summary>
    /// Owner and repo are each 1 to 100 letters, digits, '_', '.' or '-', and the number is 1 to 9
    /// digits, so "octo/app#42" matches and anything around it fails the anchors.
    /// </summary>
    private static readonly Regex Key = new(@"^([A-Za-z0-9_.-]{1,100})/([A-Za-z0-9_.-]{1,100})#(\d{1,9})$", RegexOptions.Compiled);
    private readonly TrackerConnection connection = connection;

    /// <summary>
    /// Any BaseUrl other than empty or github.com gets "/api/v3" appended.
    /// </summary>
    private string Api => connection.BaseUrl is "" or "https://github.com" ? "https://api.github.com" : connection.BaseUrl + "/api/v3";

    protected override void Authorize(HttpRequestMessage request, TrackerCredential credential)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);
        // Pins the REST API version on each authorized request.
        request.Headers.Add("X-GitHub-Api-Version", "2022-11-28");
    }

    // Accept owner/repo#123 or paste an issue link.
    private static (string Owner, string Repo, string Number) Parse(string key)
    {
        string owner = "", repo = "", number = "";
        key = key.Trim();
        // The link path must start owner, repo, "issues" or "pull", number; later segments are
        // ignored, so ".../octo/app/pull/7/files" gives octo, app, 7.
        if (Uri.TryCreate(key, UriKind.Absolute, out Uri? uri)
            && uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is [{ } o, { } r, "issues" or "pull", { } n, ..])
            (owner, repo, number) = (o, r, n);
        // A link's parts are rebuilt into key form so the same regex checks them; a segment like
        // "7abc" then fails. Text that is not such a link must match the regex as typed, or it
        // throws.
        if (!string.IsNullOrEmpty(number)) key = $"{owner}/{repo}#{number}";
        var m = Key.Match(key);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)
            : throw new TrackerException("Enter an issue as owner/repo#123 or paste its link.");
    }

    private string Path(string key)
    {
        var (o, r, n) = Parse(key);
        // Only owner and repo are escaped; the number is digits only by the regex.
        return $"{Api}/repos/{Uri.EscapeDataString(o)}/{Uri.EscapeDataString(r)}/issues/{n}";
    }

    private static TrackerItem Item(JsonElement issue, bool withDescription)
    {
        // The text after "/repos/" is "owner/repo", so the id becomes "octo/app#42", which the Key
        // regex accepts again in Path.
        var repo = Str(issue, "repository_url").Split("/repos/").LastOrDefault() ?? "";
        var number = Obj(issue, "number").ValueKind == JsonValueKind.Number ? Obj(issue, "number").GetInt32().ToString() : "";
        // A pull_request object marks a pull request, giving a state such as "open · pull
        // request".
        var state = Str(issue, "state") + (Obj(issue, "pull_request").ValueKind == JsonValueKind.Object ? " · pull request" : "");
        return new(repo + "#" + number, Str(issue, "title"), Str(issue, "html_url"), state,
            withDescription ? Clip(Str(issue, "body"), 20000) : "", repo, Trackers.ItemType(issue));
    }

    public async Task<string> WhoAmIAsync(CancellationToken token)
    {
        var user = await SendAsync(HttpMethod.Get, Api + "/user", token: token);
        return Str(user, "login");
    }

    public async Task<TrackerItem[]> SearchAsync(string query, CancellationToken token)
    {
        query = query.Trim();
        // Only links containing "/issues/" take this route; other text, pull links included, is
        // searched as words.
        if (Key.IsMatch(query) || query.Contains("/issues/"))
            return [await GetAsync(query, token)];
        if (query.Length == 0)
        {
            // An empty query lists up to 25 open issues assigned to the signed-in user.
            var assigned = await SendAsync(HttpMethod.Get, Api + "/issues?filter=assigned&state=open&per_page=25", token: token);
            return assigned.ValueKind == JsonValueKind.Array ? [.. assigned.EnumerateArray().Select(issue => Item(issue, false))] : [];
        }
        // The qualifiers are appended before escaping, so the whole string is one q value limited
        // to open issues.
        var found = await SendAsync(HttpMethod.Get, Api + "/search/issues?per_page=25&q=" + Uri.EscapeDataString(query + " is:issue is:open"), token: token);
        return Obj(found, "items") is { ValueKind: JsonValueKind.Array } items ? [.. items.EnumerateArray().Select(issue => Item(issue, false))] : [];
    }

    public async Task<TrackerItem> GetAsync(string key, CancellationToken token)
        => Item(await SendAsync(HttpMethod.Get, Path(key), token: token), true);

    public Task CommentAsync(string key, string text, CancellationToken token)
        => SendAsync(HttpMethod.Post, Path(key) + "/comments", Json(new { body = Clip(text, 60000) }), token);

    public async Task<TrackerMove[]> MovesAsync(string key, CancellationToken token)
    {
        // Moves come from the live state, costing one GET per call.
        var issue = await SendAsync(HttpMethod.Get, Path(key), token: token);
        return Str(issue, "state") == "open"
            ? [new TrackerMove("completed", "Close as completed"), new TrackerMove("not_planned", "Close as not planned")]
            : [new TrackerMove("reopen", "Reopen")];
    }

    /// <summary>
    /// The two close ids are sent as state_reason; any other id throws before any request.
    /// </summary>
    public Task MoveAsync(string key, string moveId, CancellationToken token)
        => moveId switch
        {
            "completed" or "not_planned" => SendAsync(HttpMethod.Patch, Path(key), Json(new { state = "closed", state_reason = moveId }), token),
            "reopen" => SendAsync(HttpMethod.Patch, Path(key), Json(new { state = "open" }), token),
            _ => throw new TrackerException("Unknown GitHub issue state."),
        };
}
