/*
 * Each test sets answer to route recorded request lines to fixed replies and drives JiraClient or
 * TrelloClient against the local listener. It then compares the lines in seen with the exact
 * method, path, Authorization value and body expected. Both clients use a TrackerConnection aimed
 * at url and a credential callback that returns a fixed token and API key. The last test expects
 * HTTP errors, malformed keys and malformed move ids to surface as TrackerException.
 */
using System.Net;
using System.Text;
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>
/// Jira and Trello clients against an HttpListener on 127.0.0.1 that records each request and
/// answers from the test's table, so the requests themselves can be checked.
/// </summary>
[Collection("Trackers")]
public sealed class TrackerClientTests : IDisposable
{
    readonly HttpListener listener = new();
    readonly HttpClient http = new();
    readonly List<string> seen = [];
    readonly string url;
    /// <summary>
    /// Maps a recorded request line to the status and body to send back. Tests replace it before
    /// calling a client; the default answers 200 with an empty JSON object.
    /// </summary>
    Func<string, (int Status, string Body)> answer = _ => (200, "{}");

    public TrackerClientTests()
    {
        // Port 0 lets the system pick a free port. The probe is then stopped so the HttpListener
        // prefix can use that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        // The accept loop runs in the background for the listener's whole life, and Close in
        // Dispose ends it.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Each request becomes one line: method, raw URL, Authorization value and body,
                // separated by spaces. Trim drops the trailing space when the body is empty.
                var line = $"{context.Request.HttpMethod} {context.Request.RawUrl} {context.Request.Headers["Authorization"]} {body}".Trim();
                // seen is locked because the accept loop runs on a different thread from the test.
                lock (seen) seen.Add(line);
                var (status, reply) = answer(line);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(reply);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        listener.Close();
        http.Dispose();
    }

    /// <summary>
    /// Jira sends the token as its Bearer or Basic secret. Trello sends it as oauth_token, with
    /// ApiKey as oauth_consumer_key.
    /// </summary>
    static Task<TrackerCredential> Credential(CancellationToken _) => Task.FromResult(new TrackerCredential("tok-123456", ApiKey: "key-0123456789abcdef"));

    /// <summary>
    /// An ApiToken connection to the listener's url; giving an e-mail makes the Jira client take
    /// its cloud path.
    /// </summary>
    TrackerConnection Connection(TrackerKind kind, string email = "")
        => new(Guid.NewGuid(), kind, "", TrackerAuth.ApiToken, url, "", DateTimeOffset.Now) { Email = email };

    [Fact]
    public async Task Jira_data_center_token_searches_reads_comments_and_moves_over_api_v2()
    {
        var client = new JiraClient(http, Connection(TrackerKind.Jira), Credential);
        const string issue = """{"key":"DEMO-7","fields":{"summary":"Crash","status":{"name":"To Do"},"issuetype":{"name":"Bug"},"project":{"key":"DEMO","name":"Demo"},"description":"It crashes."}}""";
        // Search and issue reads get the issue JSON, and a GET on transitions lists one move with
        // id 21. Every other request, such as the comment and the move, gets 204 with no body.
        answer = line => line.StartsWith("GET /rest/api/2/search?") ? (200, "{\"issues\":[" + issue + "]}")
            : line.Contains("/transitions") && line.StartsWith("GET") ? (200, """{"transitions":[{"id":"21","name":"Start"}]}""")
            : line.StartsWith("GET /rest/api/2/issue/DEMO-7?") ? (200, issue) : (204, "");

        // The double quotes in the search text are escaped inside the JQL text clause, as the
        // first expected line shows.
        var found = Assert.Single(await client.SearchAsync("say \"hi\"", default));
        Assert.Equal(new TrackerItem("DEMO-7", "Crash", url + "/browse/DEMO-7", "To Do", "", "Demo", "Bug"), found);
        // The browse link's lower-case key is turned into DEMO-7 before the request is made.
        Assert.Equal("It crashes.", (await client.GetAsync("https://jira.example/browse/demo-7", default)).Description);
        await client.CommentAsync("DEMO-7", "Fixed.", default);
        Assert.Equal([new TrackerMove("21", "Start")], await client.MovesAsync("DEMO-7", default));
        await client.MoveAsync("DEMO-7", "21", default);

        Assert.Equal([
            "GET /rest/api/2/search?maxResults=25&fields=summary,status,issuetype,project&jql="
                + Uri.EscapeDataString("text ~ \"say \\\"hi\\\"\" AND statusCategory != Done ORDER BY updated DESC") + " Bearer tok-123456",
            "GET /rest/api/2/issue/DEMO-7?fields=summary,status,issuetype,project,description Bearer tok-123456",
            """POST /rest/api/2/issue/DEMO-7/comment Bearer tok-123456 {"body":"Fixed."}""",
            "GET /rest/api/2/issue/DEMO-7/transitions Bearer tok-123456",
            """POST /rest/api/2/issue/DEMO-7/transitions Bearer tok-123456 {"transition":{"id":"21"}}""",
        ], seen);
    }

    [Fact]
    public async Task Trello_reads_cards_and_moves_between_the_lists_of_their_board()
    {
        var client = new TrelloClient(http, Connection(TrackerKind.Trello), Credential);
        const string card = """{"shortLink":"Ab12Cd34","name":"Crash","url":"https://trello.com/c/Ab12Cd34","desc":"It crashes.","closed":false,"idList":"5f0000000000000000000101","idBoard":"b1","list":{"name":"To Do"},"board":{"name":"Demo"}}""";
        // Search returns one card and the board's lists come from their own reply; every other
        // request gets the card JSON back.
        answer = line => line.StartsWith("GET /1/search?") ? (200, "{\"cards\":[" + card + "]}")
            : line.StartsWith("GET /1/boards/b1/lists") ? (200, """[{"id":"5f0000000000000000000101","name":"To Do"},{"id":"5f0000000000000000000102","name":"Done"}]""")
            : (200, card);

        // An empty search is sent as the query @me is:open, as checked below.
        Assert.Equal(new TrackerItem("Ab12Cd34", "Crash", "https://trello.com/c/Ab12Cd34", "To Do", "", "Demo"), Assert.Single(await client.SearchAsync("", default)));
        Assert.Equal("It crashes.", (await client.GetAsync("https://trello.com/c/Ab12Cd34/7-crash", default)).Description);
        await client.CommentAsync("Ab12Cd34", "Fixed.", default);
        // Of the board's two lists, only the one the card is not on is offered, labelled Move to
        // Done.
        Assert.Equal([new TrackerMove("5f0000000000000000000102", "Move to Done")], await client.MovesAsync("Ab12Cd34", default));
        await client.MoveAsync("Ab12Cd34", "5f0000000000000000000102", default);

        const string auth = "OAuth oauth_consumer_key=\"key-0123456789abcdef\", oauth_token=\"tok-123456\"";
        // The search line is checked only by prefix and fragments. Every line from the third on
        // must match exactly.
        Assert.StartsWith("GET /1/search?", seen[0]);
        Assert.Contains("&query=" + Uri.EscapeDataString("@me is:open") + " " + auth, seen[0]);
        Assert.Equal([
            "POST /1/cards/Ab12Cd34/actions/comments " + auth + """ {"text":"Fixed."}""",
            "GET /1/cards/Ab12Cd34?fields=idList,idBoard " + auth,
            "GET /1/boards/b1/lists?filter=open&fields=name " + auth,
            "PUT /1/cards/Ab12Cd34 " + auth + """ {"idList":"5f0000000000000000000102"}""",
        ], seen.Skip(2));
    }

    [Fact]
    public async Task Failures_reach_the_caller_as_tracker_exceptions()
    {
        // Every request now gets 401 with a Jira error body, and that body's message must end the
        // exception text.
        answer = _ => (401, """{"errorMessages":["Token expired."]}""");
        var jira = new JiraClient(http, Connection(TrackerKind.Jira, "dev@example.test"), Credential);
        var refused = await Assert.ThrowsAsync<TrackerException>(() => jira.WhoAmIAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        Assert.EndsWith("Token expired.", refused.Message);
        // Cloud tokens go with their e-mail as Basic auth, to API version 3.
        Assert.Equal("GET /rest/api/3/myself Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("dev@example.test:tok-123456")), Assert.Single(seen));

        // Keys and moves that cannot be right are refused before any request.
        await Assert.ThrowsAsync<TrackerException>(() => jira.GetAsync("DEMO-1/../x", default));
        await Assert.ThrowsAsync<TrackerException>(() => jira.MoveAsync("DEMO-1", "../1", default));
        var trello = new TrelloClient(http, Connection(TrackerKind.Trello), Credential);
        // A Trello board link given instead of a card, and a list name given instead of a list id,
        // are refused in the same way.
        await Assert.ThrowsAsync<TrackerException>(() => trello.CommentAsync("https://trello.com/b/Ab12Cd34", "x", default));
        await Assert.ThrowsAsync<TrackerException>(() => trello.MoveAsync("Ab12Cd34", "Done", default));
        // Still exactly one recorded request, so none of the four refused calls reached the
        // listener.
        Assert.Single(seen);
    }
}
