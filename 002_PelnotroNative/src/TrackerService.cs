using System.Net.Http;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// The user's own tracker accounts: the saved connections, their credentials (sealed in the local
/// secret store), the calls that make them, and the browser sign-in for accounts that have one.
/// </summary>
public sealed class TrackerService
{
    private RunStore store;
    private SecretStore secrets;
    private PelnotroCloud cloud;
    private HttpClient http;
    private readonly SemaphoreSlim refreshing = new SemaphoreSlim(1, 1);

    public TrackerService(RunStore store, SecretStore secrets, PelnotroCloud cloud, HttpClient http)
    {
        this.store = store;
        this.secrets = secrets;
        this.cloud = cloud;
        this.http = http;
    }

    /// <summary>Every saved connection, in the order they were added.</summary>
    public TrackerConnection[] Connections => store.ReadTrackers();

    public TrackerConnection Find(Guid id) =>
        Connections.FirstOrDefault(item => item.Id == id)
        ?? throw new TrackerException("This tracker connection was removed. Choose another one.");

    /// <summary>The client for one connection, wired to refresh and save its credential.</summary>
    public ITrackerClient Client(TrackerConnection connection) => connection.Kind switch
    {
        TrackerKind.Jira => new JiraClient(http, connection, token => CredentialAsync(connection, token)),
        TrackerKind.Trello => new TrelloClient(http, connection, token => CredentialAsync(connection, token)),
        TrackerKind.GitHub => new GitHubClient(http, connection, token => CredentialAsync(connection, token)),
        _ => new GitLabClient(http, connection, token => CredentialAsync(connection, token)),
    };

    private TrackerCredential ReadCredential(TrackerConnection connection)
    {
        // A missing secret and a corrupt one are both reported as needing reconnection rather than
        // as raw errors.
        string text = secrets.Get(connection.SecretKey)
            ?? throw new TrackerException($"The sign-in for {connection.Title} is missing on this computer. Reconnect it.");
        try
        {
            return JsonSerializer.Deserialize<TrackerCredential>(text)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new TrackerException($"The sign-in for {connection.Title} is unreadable. Reconnect it.");
        }
    }

    /// <summary>The live credential, refreshed and saved first when it is near expiry.</summary>
    private async Task<TrackerCredential> CredentialAsync(TrackerConnection connection, CancellationToken token)
    {
        var credential = ReadCredential(connection);
        // The fast path skips the lock: no expiry, more than two minutes left, or no refresh token
        // means the stored credential is returned as is, even if already expired.
        if (credential.ExpiresAt is not { } expiresAt
            || expiresAt - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(2)
            || credential.RefreshToken.Length == 0)
        {
            return credential;
        }
        // One refresh at a time across every connection; a second caller waits here and then
        // rereads the store instead of spending the refresh token twice.
        await refreshing.WaitAsync(token);
        try
        {
            // Another call may have refreshed while this one waited for the lock.
            credential = ReadCredential(connection);
            // Only an expiry more than two minutes out ends the wait early; a credential that lost
            // its expiry goes on to refresh.
            if (credential.ExpiresAt is { } stillSoon
                && stillSoon - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(2))
            {
                return credential;
            }
            if (!cloud.SignedIn)
            {
                throw new TrackerException(
                    $"{connection.Title} needs a token refresh through your PELNOTRO account. Sign in to PELNOTRO in Connections, or reconnect the tracker.");
            }
            var (account, bearer) = cloud.Current();
            var refreshed = await cloud.Client(account.BaseUrl).RefreshIntegrationAsync(
                bearer, Trackers.CloudId(connection.Kind), credential.RefreshToken, token);
            // A refresh that returns no new refresh token keeps the old one, and no lifetime in
            // the reply clears the expiry, so later calls take the fast path.
            credential = credential with
            {
                AccessToken = refreshed.AccessToken,
                RefreshToken = refreshed.RefreshToken.Length > 0 ? refreshed.RefreshToken : credential.RefreshToken,
                ExpiresAt = refreshed.ExpiresIn is { } seconds
                    ? DateTimeOffset.UtcNow.AddSeconds(seconds)
                    : null,
            };
            // Saved before returning so the next reader, including a caller waiting on the lock,
            // sees the new token.
            secrets.Set(connection.SecretKey, JsonSerializer.Serialize(credential));
            return credential;
        }
        catch (PelnotroCloudException failure)
        {
            // Cloud failures surface as tracker errors with the same message; the lock is still
            // released below.
            throw new TrackerException(failure.Message);
        }
        finally
        {
            refreshing.Release();
        }
    }

    /// <summary>Saves a connection made from a pasted API token (and API key, where one exists).</summary>
    public async Task<TrackerConnection> AddTokenAsync(TrackerKind kind, string name, string baseUrl,
        string email, string token, string apiKey, CancellationToken cancel)
    {
        token = token.Trim();
        apiKey = apiKey.Trim();
        email = email.Trim();
        // Tokens of 8 to 4096 characters with no whitespace pass; an apiKey is checked only for
        // Trello (16 to 128).
        if (token.Length is < 8 or > 4096 || token.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("Paste the API token (no spaces).");
        }
        if (kind is TrackerKind.Trello
            && (apiKey.Length is < 16 or > 128 || apiKey.Any(char.IsWhiteSpace)))
        {
            throw new ArgumentException("Trello needs your Power-Up API key and the token created for it.");
        }
        // Jira Cloud API tokens authenticate with the Atlassian account e-mail; Data Center
        // personal access tokens take just the token, i.e. no e-mail.
        if (email.Length > 0 && (!email.Contains('@') || email.Length > 320))
        {
            throw new ArgumentException("Enter the Atlassian account e-mail, or leave it empty for a Jira Data Center personal access token.");
        }
        string url = kind is TrackerKind.Trello
            ? "https://trello.com"
            : baseUrl.Trim().Length == 0 ? Trackers.DefaultBaseUrl(kind) : Trackers.NormalizeUrl(baseUrl);
        // An empty result means no default address exists for Jira and none was typed.
        if (kind is TrackerKind.Jira && url.Length == 0)
        {
            throw new ArgumentException("Enter your Jira address, for example https://acme.atlassian.net.");
        }
        // Atlassian-hosted addresses are treated as Jira Cloud, which cannot use a token without
        // its e-mail.
        if (kind is TrackerKind.Jira && email.Length == 0 && url.Contains(".atlassian.net", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Jira Cloud API tokens need the Atlassian account e-mail they belong to.");
        }
        var connection = new TrackerConnection(
            Guid.NewGuid(),
            kind,
            CleanName(name, kind),
            TrackerAuth.ApiToken,
            url,
            string.Empty,
            DateTimeOffset.Now)
        {
            Email = kind is TrackerKind.Jira ? email : string.Empty,
        };
        return await SaveCheckedAsync(
            connection,
            new TrackerCredential(token, string.Empty, null, apiKey),
            cancel);
    }

    /// <summary>
    /// Runs the browser sign-in through the PELNOTRO cloud broker. Returns every connection the
    /// browser step produced: one per cloud Jira site the account allowed, one otherwise.
    /// </summary>
    public async Task<TrackerConnection[]> AddBrowserAsync(TrackerKind kind, string name,
        Action<string> open, Action<string> progress, CancellationToken cancel)
    {
        var (account, bearer) = cloud.Current();
        var broker = cloud.Client(account.BaseUrl);
        using var sealed_ = new SealedBox();
        var start = await broker.StartIntegrationAsync(bearer, Trackers.CloudId(kind), sealed_.PublicKey, cancel);
        open(start.AuthorizeUrl);
        progress($"Finish signing in to {Trackers.Label(kind)} in your browser. PELNOTRO is waiting…");
        var deadline = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
        JsonElement? payload = null;
        while (payload is null)
        {
            // The deadline is checked before each wait, so the last poll may land up to one
            // interval past expiry.
            if (DateTimeOffset.UtcNow > deadline)
            {
                throw new TrackerException("The browser sign-in expired. Start again.");
            }
            // Polls no faster than every two seconds even when the broker asks for a shorter
            // interval.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, start.Interval)), cancel);
            try
            {
                // The sealed box's private half decrypts the payload; it lives only for this call
                // and is disposed with it.
                payload = await broker.PollIntegrationAsync(bearer, start.PollCode, sealed_, cancel);
            }
            catch (PelnotroCloudException failure)
            {
                throw new TrackerException(failure.Message);
            }
        }
        var response = payload.Value;

        // A string field of a provider response (token responses look different per provider).
        string Text(string field) =>
            response.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()! : string.Empty;

        var credential = new TrackerCredential(
            Text("accessToken"),
            Text("refreshToken"),
            response.TryGetProperty("expiresIn", out var lifetime) && lifetime.ValueKind == JsonValueKind.Number
                && lifetime.TryGetInt32(out int seconds)
                ? DateTimeOffset.UtcNow.AddSeconds(seconds) : null,
            Text("apiKey"));
        if (credential.AccessToken.Length == 0)
        {
            throw new TrackerException("The provider did not return a token.");
        }

        var created = new List<TrackerConnection>();
        if (kind is TrackerKind.Jira)
        {
            // One Atlassian Cloud sign-in carries every site the account allowed; each becomes
            // its own connection.
            var sites = response.TryGetProperty("sites", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().ToArray()
                : [];
            if (sites.Length == 0)
            {
                throw new TrackerException("Your Atlassian account did not allow access to any Jira site.");
            }
            // At most ten sites become connections; any beyond that are ignored. All of them share
            // the same credential.
            foreach (var site in sites.Take(10))
            {
                string siteUrl = Trackers.NormalizeUrl(site.GetProperty("url").GetString() ?? "");
                // Sites are saved one after another, so a failed check on a later site throws
                // after earlier ones were already kept.
                created.Add(await SaveCheckedAsync(
                    new TrackerConnection(
                        Guid.NewGuid(),
                        kind,
                        CleanName(sites.Length > 1 ? name + " " + site.GetProperty("name").GetString() : name, kind),
                        TrackerAuth.Browser,
                        siteUrl,
                        new Uri(siteUrl).Host,
                        DateTimeOffset.Now)
                    { CloudId = site.GetProperty("id").GetString() ?? "" },
                    credential,
                    cancel));
            }
            return created.ToArray();
        }
        // Only GitLab may take a base URL from the broker reply; other kinds use the default for
        // their kind.
        string baseUrl = kind is TrackerKind.GitLab
            && Text("baseUrl") is { Length: > 0 } gitLabUrl
            ? Trackers.NormalizeUrl(gitLabUrl)
            : Trackers.DefaultBaseUrl(kind);
        return [
            await SaveCheckedAsync(
                new TrackerConnection(Guid.NewGuid(), kind, CleanName(name, kind), TrackerAuth.Browser,
                    baseUrl, string.Empty, DateTimeOffset.Now),
                credential,
                cancel),
        ];
    }

    /// <summary>
    /// Stores the credential, then asks the provider who it is — so a wrong or revoked token is
    /// refused here instead of sitting in Settings until a run fails. A rejected token leaves
    /// nothing behind: not the token, not the half-made connection.
    /// </summary>
    private async Task<TrackerConnection> SaveCheckedAsync(
        TrackerConnection connection, TrackerCredential credential, CancellationToken cancel)
    {
        // The credential must be in the secret store before the check, because the client reads it
        // back through CredentialAsync rather than taking it directly.
        secrets.Set(connection.SecretKey, JsonSerializer.Serialize(credential));
        try
        {
            var client = Client(connection);
            string account = await client.WhoAmIAsync(cancel);
            // An empty account name from the provider keeps whatever Account the connection
            // already had.
            connection = connection with { Account = account.Length > 0 ? account : connection.Account };
            // Read again at save time: another tab may have added one while the check ran.
            store.SaveTrackers([.. Connections.Where(item => item.Id != connection.Id), connection]);
            return connection;
        }
        catch
        {
            // Any failure, including cancellation or a store error, removes the sealed token so a
            // refused connection leaves no secret behind.
            secrets.Delete(connection.SecretKey);
            throw;
        }
    }

    /// <summary>Removes a connection: its sign-in leaves the secret store; chats that pointed at it detach.</summary>
    public void Remove(Guid id)
    {
        var removed = Connections.FirstOrDefault(item => item.Id == id);
        // The list is saved without the id even when it is absent, so removing an unknown id still
        // sweeps sessions below.
        store.SaveTrackers([.. Connections.Where(item => item.Id != id)]);
        if (removed is not null)
        {
            secrets.Delete(removed.SecretKey);
        }
        // Pointers are dropped silently: a stage that referenced the deleted connection loses
        // its tracker and its tracker writes.
        foreach (var session in store.ReadSessions().Where(
                     session => session.Tracker?.Connection == id
                                || session.Settings.Stages.Any(stage => stage.TrackerConnection == id)))
        {
            // A stage that loses its connection also has tracker writes switched off, so it cannot
            // write without a target.
            store.SaveSession(session with
            {
                Tracker = session.Tracker?.Connection == id ? null : session.Tracker,
                Settings = session.Settings with
                {
                    Stages = [.. session.Settings.Stages.Select(stage =>
                        stage.TrackerConnection == id
                            ? stage with { TrackerConnection = null, TrackerWrites = false }
                            : stage)],
                },
            });
        }
    }

    private static string CleanName(string name, TrackerKind kind)
    {
        // Control characters are removed before the 60-character cut; a name left empty falls back
        // to the kind's label.
        name = new string(name.Trim().Where(c => !char.IsControl(c)).Take(60).ToArray());
        return name.Length > 0 ? name : Trackers.Label(kind);
    }
}
