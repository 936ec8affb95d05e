/*
 * Tests TrackerService and TrackerBridge against a local tracker server that StandIn starts on a
 * loopback port, so every tracker kind's HTTP traffic stays on the machine. The constructor builds
 * a TrackerService over a fresh temp directory that holds both the RunStore and a file-only
 * SecretStore, and Dispose tears these down. RawAsync reads an item straight from the server with
 * the same token, so comment checks don't depend on the client being tested. The tests cover
 * connecting and item operations for each kind, the bridge's write limit and grant revocation, and
 * a Codex workflow whose command receives the bridge address and token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

/// <summary>
/// Each tracker kind connected through <see cref="TrackerService"/> to the tracker stand-in
/// (stubs/tracker-server/server.py), which the test starts on a free loopback port.
/// </summary>
[Collection("Trackers")]
public sealed class TrackerStandInTests : IDisposable
{
    /// <summary>
    /// The server accepts Token, and the refusal check uses a different token. TrelloKey is the
    /// Trello API key and also appears in the Trello raw read path.
    /// </summary>
    const string Token = "standin-token-0001", TrelloKey = "standin-trello-key-0001";
    /// <summary>
    /// Port "0" lets the server take any free port, so tests read the real address back from
    /// server.Url.
    /// </summary>
    readonly StandIn server = new("tracker-server/server.py", "0");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory. Secrets land
    /// in its "secrets" subfolder, which the refused-token check inspects.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("pelnotro-trackers-").FullName;
    /// <summary>
    /// One client is shared by the service, the cloud client, the bridge calls and the raw reads.
    /// </summary>
    readonly HttpClient http = new();
    readonly TrackerService service;

    public TrackerStandInTests()
    {
        var store = new RunStore(directory);
        var secrets = new SecretStore(directory, fileOnly: true);
        // TrackerService gets the same HttpClient both directly and through PelnotroCloud, over
        // the same store and secrets.
        service = new TrackerService(store, secrets, new PelnotroCloud(store, secrets, http), http);
    }

    public void Dispose()
    {
        // Environment variables are process-wide, so the Trello override is cleared here.
        // Otherwise one Trello theory row would leak it into later tests.
        Environment.SetEnvironmentVariable("PELNOTRO_TRELLO_API_URL", null);
        server.Dispose();
        http.Dispose();
        Directory.Delete(directory, true);
    }

    // The stand-in's own count of comments on an item, read outside the client.
    async Task<string> RawAsync(string path)
    {
        // The path is appended to the server root as given. The Trello path already carries key
        // and token in its query, and the Bearer header is sent as well.
        using var request = new HttpRequestMessage(HttpMethod.Get, server.Url + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return await (await http.SendAsync(request)).Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Columns: mine is the only hit of an empty search and other the only hit for "CSV". move must
    /// be among the offered move ids, and moved is the expected status prefix afterwards. raw is
    /// the item's server path (GitLab percent-encodes acme/web/app), and commented is the JSON
    /// fragment showing one comment.
    /// </summary>
    [Theory]
    [InlineData(TrackerKind.Jira, "DEMO-1", "DEMO-2", "31", "Done", "/rest/api/3/issue/DEMO-1", "\"total\": 1")]
    [InlineData(TrackerKind.GitHub, "acme/app#1", "acme/app#2", "completed", "closed", "/api/v3/repos/acme/app/issues/1", "\"comments\": 1")]
    [InlineData(TrackerKind.GitLab, "acme/web/app#1", "acme/web/app#2", "close", "closed", "/api/v4/projects/acme%2Fweb%2Fapp/issues/1", "\"user_notes_count\": 1")]
    [InlineData(TrackerKind.Trello, "Ab12Cd34", "Ef56Gh78", "5f0000000000000000000103", "Done", "/1/cards/Ab12Cd34?key=" + TrelloKey + "&token=" + Token, "\"comments\": 1")]
    public async Task Each_kind_connects_searches_comments_and_moves_on_the_stand_in(TrackerKind kind, string mine, string other,
        string move, string moved, string raw, string commented)
    {
        // Trello's address is fixed, so the API root comes from its override; the others take the typed address.
        if (kind is TrackerKind.Trello) Environment.SetEnvironmentVariable("PELNOTRO_TRELLO_API_URL", server.Url);
        // Only Jira sends an email and only Trello an API key; the other kinds pass empty strings.
        string email = kind is TrackerKind.Jira ? "dev@example.test" : "", apiKey = kind is TrackerKind.Trello ? TrelloKey : "";

        // A refused token leaves neither a connection nor its secret behind.
        await Assert.ThrowsAsync<TrackerException>(() => service.AddTokenAsync(kind, "", server.Url, email, "wrong-token-0001", apiKey, default));
        // Both checks together show that a refused token is rolled back fully: no stored
        // connection and no secret file.
        Assert.Empty(service.Connections);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(directory, "secrets")));

        var connection = await service.AddTokenAsync(kind, "", server.Url, email, Token, apiKey, default);
        // The account name is expected to be the email for Jira and "dev" for the other kinds.
        Assert.Equal(kind is TrackerKind.Jira ? "dev@example.test" : "dev", connection.Account);
        // The client comes from the stored connection found by id, so the lookup path is exercised
        // too.
        var client = service.Client(service.Find(connection.Id));

        Assert.Equal([mine], (await client.SearchAsync("", default)).Select(item => item.Key));
        Assert.Equal([other], (await client.SearchAsync("CSV", default)).Select(item => item.Key));
        var item = await client.GetAsync(mine, default);
        Assert.Equal("Login button does nothing", item.Title);
        Assert.Contains("Clicking Login", item.Description);
        // GetAsync also takes the item's web URL and must resolve it to the same key.
        Assert.Equal(mine, (await client.GetAsync(item.Url, default)).Key);

        await client.CommentAsync(mine, "Fixed in main.", default);
        // The comment is confirmed by the server's own count, not by the client's answer.
        Assert.Contains(commented, await RawAsync(raw));
        // The move id has to be offered by MovesAsync before MoveAsync uses it. The status only
        // needs to start with the expected text.
        Assert.Contains(move, (await client.MovesAsync(mine, default)).Select(choice => choice.Id));
        await client.MoveAsync(mine, move, default);
        Assert.StartsWith(moved, (await client.GetAsync(mine, default)).Status);
    }

    [Fact]
    public async Task Bridge_serves_tracker_tools_and_writes_only_the_linked_item()
    {
        var connection = await service.AddTokenAsync(TrackerKind.GitHub, "Work", server.Url, "", Token, "", default);
        using var bridge = new TrackerBridge(service);
        // The grant limits writes to acme/app#1 and carries the Url, Token and Connection that the
        // calls below use.
        var grant = bridge.Open(connection, "acme/app#1");
        var id = 0;

        // Each call is a JSON-RPC 2.0 POST with an increasing id and the grant's Bearer token. The
        // null-forgiving chain throws if the reply has no "result".
        async Task<JsonNode> CallAsync(string method, object parameters)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, grant.Url)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++id, method, @params = parameters }), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grant.Token);
            using var response = await http.SendAsync(request);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["result"]!;
        }
        // Returns the text of the first content entry together with the isError flag of a
        // tools/call result.
        async Task<(string Text, bool Error)> ToolAsync(string name, object arguments)
        {
            var result = await CallAsync("tools/call", new { name, arguments });
            return (result["content"]![0]!["text"]!.GetValue<string>(), result["isError"]!.GetValue<bool>());
        }

        Assert.Equal("pelnotro-tracker", (await CallAsync("initialize", new { protocolVersion = "2025-03-26" }))["serverInfo"]!["name"]!.GetValue<string>());
        // Assert.Equal compares sequences in order, so tools/list must return exactly
        // ToolNames(true) in the same order.
        Assert.Equal(TrackerBridge.ToolNames(true), (await CallAsync("tools/list", new { }))["tools"]!.AsArray().Select(tool => tool!["name"]!.GetValue<string>()));
        Assert.Contains("acme/app#2", (await ToolAsync("tracker_search", new { query = "csv" })).Text);
        Assert.Contains("- id completed: Close as completed", (await ToolAsync("tracker_transitions", new { key = "acme/app#1" })).Text);

        // Reads such as search may touch any item, but a comment on a non-linked key is refused as
        // a tool error.
        Assert.Equal(("Only the linked item acme/app#1 may be changed from this stage.", true), await ToolAsync("tracker_comment", new { key = "acme/app#2", text = "Hi" }));
        // "closed" is a status name, not a transition id, so the move is refused until an id
        // listed by tracker_transitions is used.
        Assert.Equal(("Unknown transition id. Call tracker_transitions first.", true), await ToolAsync("tracker_move", new { key = "acme/app#1", transition = "closed" }));
        Assert.Equal(("Comment added to acme/app#1.", false), await ToolAsync("tracker_comment", new { key = "acme/app#1", text = "Done" }));
        // The key is given as the issue's web URL under the connection's BaseUrl and still
        // resolves to the linked item.
        Assert.Equal(("acme/app#1: Close as completed.", false), await ToolAsync("tracker_move", new { key = grant.Connection.BaseUrl + "/acme/app/issues/1", transition = "completed" }));
        // One comment on item 1 and none on item 2 prove that the refused comment wrote nothing.
        Assert.Contains("\"comments\": 1", await RawAsync("/api/v3/repos/acme/app/issues/1"));
        Assert.Contains("\"comments\": 0", await RawAsync("/api/v3/repos/acme/app/issues/2"));
        Assert.Equal("closed", (await service.Client(connection).GetAsync("acme/app#1", default)).Status);

        // A revoked grant's key stops working at once.
        grant.Dispose();
        // The same URL and token that worked before Dispose now get 401; the "{}" body is never
        // looked at.
        using var late = new HttpRequestMessage(HttpMethod.Post, grant.Url) { Content = new StringContent("{}") };
        late.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grant.Token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(late)).StatusCode);
    }

    [Fact]
    public async Task A_codex_workflow_with_a_tracker_stage_runs_and_its_command_carries_the_tracker_server_and_token()
    {
        // Puts the agent commands from StandIn first on PATH, so the Codex stage runs without a
        // real agent.
        StandIn.OnPath();
        var project = Directory.CreateDirectory(Path.Combine(directory, "project")).FullName;
        // Recording keeps every command so the planning command's arguments and environment can be
        // checked afterwards.
        var runner = new Recording(new ProcessRunner());
        // The run needs a git repository with at least one commit; an empty commit is enough here.
        foreach (var args in new[] { new[] { "init", "-q" }, ["-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "--allow-empty", "-m", "start"] })
            Assert.Equal(0, (await runner.RunAsync(new Command("git", args), project, TimeSpan.FromSeconds(20))).ExitCode);
        using var store = new RunStore(Path.Combine(directory, "engine"));
        // The engine gets its own store and secret store under "engine", separate from the
        // class-level service.
        var engine = new WorkflowEngine(store, runner) { Secrets = new SecretStore(Path.Combine(directory, "engine"), fileOnly: true) };
        // The connection is added through engine.Trackers, so the engine's own secret store holds
        // the token.
        var connection = await engine.Trackers.AddTokenAsync(TrackerKind.GitHub, "Work", server.Url, "", Token, "", default);
        var stages = WorkflowSettings.Default.Stages;

        // Only the first default stage is linked to the tracker, and the run has two stages.
        var run = await engine.ExecuteAsync(engine.Create(new WorkflowSettings(project, [stages[0] with { TrackerConnection = connection.Id }, stages[1]]), "Add a login page"),
            "", _ => { }, _ => { }, default);

        Assert.Equal(RunStatus.Completed, run.Status);
        // The first Codex command is the planning stage. It must point Codex at the
        // pelnotro_tracker MCP URL and pass a non-empty PELNOTRO_TRACKER_TOKEN.
        var planning = runner.Commands.First(command => command.Executable == AgentCli.Executable(Agent.Codex));
        Assert.Contains(planning.Arguments, argument => argument.StartsWith("mcp_servers.pelnotro_tracker.url="));
        Assert.False(string.IsNullOrEmpty(planning.Environment?["PELNOTRO_TRACKER_TOKEN"]));
    }

    // Hands every command to the real runner and keeps it.
    sealed class Recording(ICommandRunner inner) : ICommandRunner
    {
        /// <summary>
        /// Commands are kept in call order, which the First lookup above depends on.
        /// </summary>
        public readonly List<Command> Commands = [];

        public Task<CommandResult> RunAsync(Command command, string project, TimeSpan timeout, string? input = null, Action<string>? line = null, CancellationToken cancellation = default)
        {
            Commands.Add(command);
            return inner.RunAsync(command, project, timeout, input, line, cancellation);
        }
    }
}
