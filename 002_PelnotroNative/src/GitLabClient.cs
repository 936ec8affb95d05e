/*
 * Wraps the GitLab REST v4 issues API behind ITrackerClient, using the HTTP sending inherited from
 * TrackerHttp. Path turns a "group/project#12" key or a pasted issue link into the issue URL, with
 * the whole project path escaped into a single URL segment. Items take their id from
 * references.full, so an id returned by a search can be passed straight back to Path. Moves map
 * directly onto GitLab's state_event values.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

// GitLab.com or self-hosted instance. The issue id carries the project path, so searches can
// pick a row and write back to its project without remembering where it lives.
internal sealed class GitLabClient(HttpClient http, TrackerConnection connection, Func<CancellationToken, Task<TrackerCredential>> credential) : TrackerHttp(http, credential), ITrackerClient
{
    /// <summary>
    /// The project path allows '/' for nested groups, up to 255 characters; the number is 1 to 9
    /// digits.
    /// </summary>
    private static readonly Regex Key = new(@"^([A-Za-z0-9_.\-/]{1,255})#(\d{1,9})$", RegexOptions.Compiled);
    private readonly TrackerConnection connection = connection;

    /// <summary>
    /// An empty BaseUrl falls back to gitlab.com; any other base gets "/api/v4" appended.
    /// </summary>
    private string Api => (connection.BaseUrl.Length > 0 ? connection.BaseUrl : "https://gitlab.com") + "/api/v4";

    protected override void Authorize(HttpRequestMessage request, TrackerCredential credential)
        => request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);

    private string Path(string key)
    {
        key = key.Trim();
        // The link path must split into exactly two parts around "/-/issues/", so
        // "/grp/sub/app/-/issues/12" becomes "grp/sub/app#12".
        if (Uri.TryCreate(key, UriKind.Absolute, out Uri? uri)
            && uri.AbsolutePath.Split("/-/issues/") is [{ } group, { } number])
            key = group.Trim('/') + "#" + number.Trim('/');
        var m = Key.Match(key);
        // Paths containing ".." are refused even though the regex allows dots. Escaping turns
        // "grp/app" into "grp%2Fapp", the single segment the projects endpoint takes.
        return m.Success && !m.Groups[1].Value.Contains("..")
            ? $"{Api}/projects/{Uri.EscapeDataString(m.Groups[1].Value)}/issues/{m.Groups[2].Value}"
            : throw new TrackerException("Enter an issue as group/project#12 or paste its link.");
    }

    private static TrackerItem Item(JsonElement issue, bool withDescription)
    {
        // references.full reads like "grp/app#12"; the part before '#' is kept as the project.
        var reference = Str(Obj(issue, "references"), "full");
        return new(reference, Str(issue, "title"), Str(issue, "web_url"), Str(issue, "state"),
            withDescription ? Clip(Str(issue, "description"), 20000) : "", reference.Split('#')[0], Trackers.ItemType(issue));
    }

    public async Task<string> WhoAmIAsync(CancellationToken token)
        => Str(await SendAsync(HttpMethod.Get, Api + "/user", token: token), "username");

    public async Task<TrackerItem[]> SearchAsync(string query, CancellationToken token)
    {
        query = query.Trim();
        // Only links containing "/-/issues/" take the single-fetch route.
        if (Key.IsMatch(query) || query.Contains("/-/issues/"))
            return [await GetAsync(query, token)];
        // Both scopes return at most 25 open issues; only the non-empty query adds search text.
        string url = Api + "/issues?state=opened&per_page=25&" + (query.Length == 0
            ? "scope=assigned_to_me" : "scope=all&search=" + Uri.EscapeDataString(query));
        var found = await SendAsync(HttpMethod.Get, url, token: token);
        return found.ValueKind == JsonValueKind.Array ? [.. found.EnumerateArray().Select(issue => Item(issue, false))] : [];
    }

    public async Task<TrackerItem> GetAsync(string key, CancellationToken token)
        => Item(await SendAsync(HttpMethod.Get, Path(key), token: token), true);

    public Task CommentAsync(string key, string text, CancellationToken token)
        => SendAsync(HttpMethod.Post, Path(key) + "/notes", Json(new { body = Clip(text, 60000) }), token);

    public async Task<TrackerMove[]> MovesAsync(string key, CancellationToken token)
    {
        var issue = await SendAsync(HttpMethod.Get, Path(key), token: token);
        // GitLab reports "opened" rather than "open", so any other state offers reopen.
        return Str(issue, "state") == "opened" ? [new TrackerMove("close", "Close issue")] : [new TrackerMove("reopen", "Reopen issue")];
    }

    /// <summary>
    /// The move id is sent unchanged as state_event in a PUT; other ids throw before sending.
    /// </summary>
    public Task MoveAsync(string key, string moveId, CancellationToken token)
        => moveId is "close" or "reopen"
            ? SendAsync(HttpMethod.Put, Path(key), Json(new { state_event = moveId }), token)
            : throw new TrackerException("Unknown GitLab issue state.");
}
