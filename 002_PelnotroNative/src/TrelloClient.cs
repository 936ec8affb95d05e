using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

// Trello cards. The credential is a Power-Up API key with a token made for it; a card moves
// between the lists of its board.
internal sealed class TrelloClient(HttpClient http, TrackerConnection connection, Func<CancellationToken, Task<TrackerCredential>> credential) : TrackerHttp(http, credential), ITrackerClient
{
    /// <summary>A card's short link (8 characters) or its id (24 hex digits).</summary>
    private static readonly Regex Key = new(@"^([A-Za-z0-9]{8}|[0-9a-fA-F]{24})$", RegexOptions.Compiled);
    private const string CardFields = "fields=name,desc,url,shortLink,closed&list=true&list_fields=name&board=true&board_fields=name";
    private readonly TrackerConnection connection = connection;

    /// <summary>
    /// trello.com is served by api.trello.com; any other connection address serves the API itself.
    /// <c>PELNOTRO_TRELLO_API_URL</c> overrides both for local development, as PELNOTRO_CLOUD_URL does for the cloud.
    /// </summary>
    private string Api => (Environment.GetEnvironmentVariable("PELNOTRO_TRELLO_API_URL") is { Length: > 0 } env ? Trackers.NormalizeUrl(env)
        : connection.BaseUrl is "" or "https://trello.com" ? "https://api.trello.com" : connection.BaseUrl) + "/1";

    // Sent as a header rather than the key and token query parameters, so neither lands in a URL.
    protected override void Authorize(HttpRequestMessage request, TrackerCredential credential)
        => request.Headers.TryAddWithoutValidation("Authorization",
            $"OAuth oauth_consumer_key=\"{credential.ApiKey}\", oauth_token=\"{credential.AccessToken}\"");

    // Accept the short link or paste a card link, trello.com/c/<shortLink>/12-title.
    private static string Parse(string key)
    {
        key = key.Trim();
        if (Uri.TryCreate(key, UriKind.Absolute, out Uri? uri))
            key = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is ["c", { } card, ..] ? card : "";
        return Key.IsMatch(key) ? key : throw new TrackerException("Enter a card as its short link (abcd1234) or paste its link.");
    }

    private string Path(string key) => Api + "/cards/" + Parse(key);

    private static TrackerItem Item(JsonElement card, bool withDescription)
        => new(Str(card, "shortLink"), Str(card, "name"), Str(card, "url"),
            Str(Obj(card, "list"), "name") + (Obj(card, "closed").ValueKind == JsonValueKind.True ? " · archived" : ""),
            withDescription ? Clip(Str(card, "desc"), 20000) : "", Str(Obj(card, "board"), "name"));

    public async Task<string> WhoAmIAsync(CancellationToken token)
        => Str(await SendAsync(HttpMethod.Get, Api + "/members/me?fields=username,fullName", token: token), "username");

    public async Task<TrackerItem[]> SearchAsync(string query, CancellationToken token)
    {
        query = query.Trim();
        if (Key.IsMatch(query) || query.Contains("/c/"))
            return [await GetAsync(query, token)];
        // Open cards only; no query means the cards the user is a member of.
        var found = await SendAsync(HttpMethod.Get, Api + "/search?modelTypes=cards&cards_limit=25&partial=true"
            + "&card_fields=name,url,shortLink,closed&card_list=true&card_board=true&query="
            + Uri.EscapeDataString((query.Length == 0 ? "@me" : query) + " is:open"), token: token);
        return Obj(found, "cards") is { ValueKind: JsonValueKind.Array } cards ? [.. cards.EnumerateArray().Select(card => Item(card, false))] : [];
    }

    public async Task<TrackerItem> GetAsync(string key, CancellationToken token)
        => Item(await SendAsync(HttpMethod.Get, Path(key) + "?" + CardFields, token: token), true);

    public Task CommentAsync(string key, string text, CancellationToken token)
        => SendAsync(HttpMethod.Post, Path(key) + "/actions/comments", Json(new { text = Clip(text, 16000) }), token);

    /// <summary>The other open lists of the card's board.</summary>
    public async Task<TrackerMove[]> MovesAsync(string key, CancellationToken token)
    {
        var card = await SendAsync(HttpMethod.Get, Path(key) + "?fields=idList,idBoard", token: token);
        var lists = await SendAsync(HttpMethod.Get, Api + "/boards/" + Uri.EscapeDataString(Str(card, "idBoard")) + "/lists?filter=open&fields=name", token: token);
        return lists.ValueKind == JsonValueKind.Array
            ? [.. lists.EnumerateArray().Where(list => Str(list, "id") != Str(card, "idList")).Select(list => new TrackerMove(Str(list, "id"), "Move to " + Str(list, "name")))]
            : [];
    }

    public Task MoveAsync(string key, string moveId, CancellationToken token)
        => Key.IsMatch(moveId) && moveId.Length == 24
            ? SendAsync(HttpMethod.Put, Path(key), Json(new { idList = moveId }), token)
            : throw new TrackerException("Unknown Trello list.");
}
