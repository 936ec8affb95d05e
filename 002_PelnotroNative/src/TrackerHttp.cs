using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// One tracker account's API, in the few calls the app makes: who the token belongs to, finding
/// and reading items, and commenting on or moving one item.
/// </summary>
public interface ITrackerClient
{
    /// <summary>The account the credential belongs to, as the tracker names it.</summary>
    Task<string> WhoAmIAsync(CancellationToken token);

    /// <summary>Items matching the text; a key or link opens that item; empty lists the user's open items.</summary>
    Task<TrackerItem[]> SearchAsync(string query, CancellationToken token);

    Task<TrackerItem> GetAsync(string key, CancellationToken token);

    Task CommentAsync(string key, string text, CancellationToken token);

    /// <summary>The status changes the item offers right now.</summary>
    Task<TrackerMove[]> MovesAsync(string key, CancellationToken token);

    Task MoveAsync(string key, string moveId, CancellationToken token);
}

/// <summary>
/// The JSON plumbing every tracker client shares: the credential is read (and refreshed) per
/// request, the subclass puts it on the request, and a failure reaches the caller as a
/// <see cref="TrackerException"/> with a readable message.
/// </summary>
internal abstract class TrackerHttp(HttpClient http, Func<CancellationToken, Task<TrackerCredential>> credential)
{
    protected abstract void Authorize(HttpRequestMessage request, TrackerCredential credential);

    protected async Task<JsonElement> SendAsync(HttpMethod method, string url, HttpContent? body = null,
        CancellationToken token = default)
    {
        var secret = await credential(token);
        using var request = new HttpRequestMessage(method, url) { Content = body };
        request.Headers.Accept.ParseAdd("application/json");
        Authorize(request, secret);
        var host = request.RequestUri!.Host;
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, token);
        }
        catch (HttpRequestException ex)
        {
            throw new TrackerException($"Cannot reach {host}. Check your connection and try again. {ex.Message}");
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(token);
            // An empty body (a 204 after a move, say) gives an Undefined element, so Str and Obj find nothing.
            JsonElement root = default;
            if (text.Length > 0)
            {
                try { using var document = JsonDocument.Parse(text); root = document.RootElement.Clone(); }
                catch (JsonException)
                {
                    if (response.IsSuccessStatusCode)
                        throw new TrackerException($"{host} sent an answer PELNOTRO could not read.", response.StatusCode);
                }
            }
            if (response.IsSuccessStatusCode) return root;
            // GitHub and GitLab put the reason in "message", Jira in "errorMessages"; Trello sends plain text.
            var reason = Str(root, "message");
            if (reason.Length == 0 && Obj(root, "errorMessages") is { ValueKind: JsonValueKind.Array } messages)
                reason = string.Join(" ", messages.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()));
            if (reason.Length == 0 && root.ValueKind == JsonValueKind.Undefined) reason = Clip(text.Trim(), 300);
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => $"{host} did not accept the sign-in. Reconnect the tracker.",
                HttpStatusCode.Forbidden => $"{host} refused access to this item.",
                HttpStatusCode.NotFound => $"{host} has no such item, or this account cannot see it.",
                HttpStatusCode.TooManyRequests => $"{host} is limiting requests. Wait a minute and try again.",
                _ => $"{host} answered {(int)response.StatusCode}.",
            };
            throw new TrackerException(reason.Length > 0 ? message + " " + reason : message, response.StatusCode);
        }
    }

    /// <summary>A string property, or "" when it is missing or not a string.</summary>
    protected static string Str(JsonElement element, string name) => AgentCli.ReadString(element, name);

    /// <summary>A property of an object, or an Undefined element when there is none.</summary>
    protected static JsonElement Obj(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    protected static string Clip(string text, int max) => text.Length > max ? text[..max] + "…" : text;

    protected static HttpContent Json(object body) => JsonContent.Create(body);
}
