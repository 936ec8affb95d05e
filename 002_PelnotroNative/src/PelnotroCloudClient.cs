/*
 * Wraps the PELNOTRO server's JSON API behind typed async calls. Every public method goes through
 * SendAsync. SendAsync builds the URL from the normalized BaseUrl plus "/api", attaches an
 * optional bearer secret, and turns transport failures, oversized or unreadable bodies and
 * non-success statuses into PelnotroCloudException. Successful bodies come back as a detached
 * JsonElement, which the Str and Int helpers read leniently. Sign-in runs as a device-code flow:
 * StartDeviceAsync, then SendSignInEmailAsync, then repeated PollDeviceAsync until it returns a
 * value. Integrations follow the same pattern, with the poll result sealed to a SealedBox key.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// Talks to the PELNOTRO server's API with its native JSON contract.
/// </summary>
public sealed class PelnotroCloudClient(HttpClient http, string baseUrl)
{
	public const string DefaultBaseUrl = "https://cloud.example";

	public string BaseUrl { get; } = Normalize(baseUrl);

	/// <summary>
	/// Accepts only an absolute HTTPS address (plain HTTP for a loopback host, for local development),
	/// no embedded credentials and no query. The path is kept without a trailing slash; every request
	/// then goes under the "/api" prefix.
	/// </summary>
	public static string Normalize(string url)
	{
		if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0
			|| uri.Query.Length > 0)
			throw new ArgumentException("Enter the https address of the PELNOTRO server, for example https://cloud.example.");
		var isLoopback = uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host == "localhost");
		if (uri.Scheme != Uri.UriSchemeHttps && !isLoopback)
			throw new ArgumentException("The PELNOTRO server address must use https.");
		// GetLeftPart(Path) drops any fragment, and trimming the slash keeps the "/api"
		// concatenation from producing a double slash.
		return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
	}

	private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, string? secret,
		CancellationToken token)
	{
		using var request = new HttpRequestMessage(method, BaseUrl + "/api" + path);
		if (body is not null) request.Content = JsonContent.Create(body);
		if (secret is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
		HttpResponseMessage response;
		try
		{
			response = await http.SendAsync(request, token);
		}
		catch (HttpRequestException ex)
		{
			// Only HttpRequestException is wrapped; cancellation and other exceptions from
			// SendAsync reach the caller unchanged.
			var host = new Uri(BaseUrl).Host;
			throw new PelnotroCloudException("network", $"Cannot reach {host}. Check your connection and try again. {ex.Message}");
		}

		using (response)
		{
			var text = await response.Content.ReadAsStringAsync(token);
			// The limit of 262,144 characters (256 × 1024) is checked on the string after the
			// whole body has been read.
			if (text.Length > 262_144)
			{
				throw new PelnotroCloudException(
					"too_large", "The PELNOTRO server sent an unexpectedly large answer.", response.StatusCode);
			}

			// An empty body leaves root as default with ValueKind Undefined, so callers that
			// expect an object check ValueKind before reading it.
			JsonElement root = default;
			if (text.Length > 0)
			{
				// Clone gives an element that does not depend on the parsed document.
				try { root = JsonDocument.Parse(text).RootElement.Clone(); }
				catch (JsonException)
				{
					// Unparseable bodies on error statuses are ignored here, so the status-based
					// message below is used instead.
					if (response.IsSuccessStatusCode)
					{
						throw new PelnotroCloudException(
							"invalid_response", "The PELNOTRO server sent an answer PELNOTRO could not read.",
							response.StatusCode);
					}
				}
			}

			if (response.IsSuccessStatusCode) return root;
			// The error code comes from the "error" field, and the message from "message" and then
			// "error_description".
			var code = Field("error");
			var message = Field("message");
			if (message.Length == 0) message = Field("error_description");
			if (message.Length == 0)
			{
				// For example, a bare 429 gets the wait message, and a bare 404 becomes "The
				// PELNOTRO server answered 404." with code "http_404".
				message = response.StatusCode == HttpStatusCode.TooManyRequests
					? "Too many attempts. Wait a minute and try again."
					: $"The PELNOTRO server answered {(int)response.StatusCode}.";
			}

			throw new PelnotroCloudException(code.Length > 0 ? code : "http_" + (int)response.StatusCode, message, response.StatusCode);

			// This reads root as captured above and yields "" when root is not an object or the
			// field is missing or not a string.
			string Field(string name) =>
				root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
				&& value.ValueKind == JsonValueKind.String
					? value.GetString() ?? ""
					: "";
		}
	}

	/// <summary>
	/// The element must be a JSON object, because TryGetProperty throws InvalidOperationException
	/// on other kinds; a missing or non-string field gives "".
	/// </summary>
	private static string Str(JsonElement element, string name) =>
		element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString()!
			: "";

	/// <summary>
	/// The fallback applies when the field is missing, is not a number, or does not fit an Int32
	/// (for example 5.5 or 3e10).
	/// </summary>
	private static int Int(JsonElement element, string name, int fallback) =>
		element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
			&& value.TryGetInt32(out var parsed)
			? parsed
			: fallback;

	/// <summary>
	/// Asks the server's model which workflow fits a task.
	/// </summary>
	public async Task<(string Workflow, string Reason)> SuggestWorkflowAsync(
		string? secret, string task, SuggestContext? context, IReadOnlyCollection<string>? exclude,
		CancellationToken token)
	{
		var body = new Dictionary<string, object?> { ["kind"] = "choose_workflow", ["task"] = task };
		// At most the first 11 excluded names are sent.
		if (exclude is { Count: > 0 }) body["exclude"] = exclude.Take(11).ToArray();
		if (context is not null)
		{
			var facts = new Dictionary<string, object?>
			{
				["source"] = context.Source,
				["itemType"] = context.ItemType,
				["title"] = context.Title,
				["stack"] = context.Stack,
				["hasTests"] = context.HasTests,
				["hasWebUi"] = context.HasWebUi,
			};
			// Null facts are dropped, so the server sees those keys absent rather than null.
			body["context"] = facts.Where(item => item.Value is not null).ToDictionary(item => item.Key, item => item.Value);
		}

		var data = await SendAsync(HttpMethod.Post, "/model/decide", body, secret, token);
		// An empty or non-object answer yields two empty strings rather than an exception.
		return data.ValueKind == JsonValueKind.Object
			? (Str(data, "workflow"), Str(data, "reason"))
			: ("", "");
	}

	public async Task<PelnotroServerStatus> StatusAsync(CancellationToken token)
	{
		var data = await SendAsync(HttpMethod.Get, "/status", null, null, token);
		// "registrationOpen" is what marks a PELNOTRO server; any value other than JSON true
		// counts as closed.
		if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("registrationOpen", out var openElement))
			throw new PelnotroCloudException("invalid_response", "That address does not answer like an PELNOTRO server.");
		return new PelnotroServerStatus(openElement.ValueKind == JsonValueKind.True, Str(data, "maintenanceMessage"));
	}

	public async Task<DeviceStart> StartDeviceAsync(string deviceName, string appVersion, CancellationToken token)
	{
		// Any OS other than Windows or macOS is reported as "linux".
		var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
		var data = await SendAsync(
			HttpMethod.Post, "/device/code",
			new
			{
				deviceName = deviceName.Length > 80 ? deviceName[..80] : deviceName,
				os,
				appVersion,
			},
			null, token);
		// When the answer omits them, interval defaults to 5 and expiresIn to 900.
		return new DeviceStart(Str(data, "deviceCode"), Str(data, "userCode"),
			Int(data, "interval", 5), Int(data, "expiresIn", 900));
	}

	/// <summary>Emails a sign-in link; <paramref name="name"/> is required only to create a new account.</summary>
	public Task SendSignInEmailAsync(string email, string deviceCode, string? name, bool acceptTerms, CancellationToken token) =>
		SendAsync(HttpMethod.Post, "/auth/magic/start", name is null or ""
			? new { email, deviceCode }
			: (object)new { email, deviceCode, name, acceptTerms }, null, token);

	/// <summary>Null until the browser confirms; the server answers "authorization_pending" until then.</summary>
	public async Task<(Guid DeviceId, string Secret, string? License)?> PollDeviceAsync(string deviceCode, CancellationToken token)
	{
		try
		{
			var data = await SendAsync(HttpMethod.Post, "/device/token", new { deviceCode }, null, token);
			// A missing deviceId makes Guid.Parse throw FormatException, and an absent license
			// arrives as "" rather than null.
			return (Guid.Parse(Str(data, "deviceId")), Str(data, "deviceSecret"), Str(data, "license"));
		}
		catch (PelnotroCloudException ex) when (ex.Code is "authorization_pending" or "slow_down")
		{
			// Both "authorization_pending" and "slow_down" return null so the caller keeps
			// polling; any other error propagates.
			return null;
		}
	}

	public async Task<PelnotroAccount> AccountAsync(string secret, CancellationToken token)
	{
		var data = await SendAsync(HttpMethod.Get, "/device/account", null, secret, token);
		// GetProperty throws KeyNotFoundException when "user", "devices" or "device" is absent;
		// these are not wrapped in PelnotroCloudException.
		var user = data.GetProperty("user");
		var devices = data.GetProperty("devices");
		return new PelnotroAccount(BaseUrl, Guid.Parse(Str(data.GetProperty("device"), "id")), Str(user, "email"), Str(user, "name"),
			Str(data, "plan"), DateTimeOffset.Now)
		{
			// An empty or missing planEndsAt becomes null.
			PlanEndsAt = Str(data, "planEndsAt") is { Length: > 0 } until ? until : null,
			DevicesActive = Int(devices, "active", 0),
			DevicesLimit = Int(devices, "limit", 0),
			CheckedAt = DateTimeOffset.Now,
		};
	}

	/// <summary>Re-issues PELNOTRO's signed license with the plan's current expiry.</summary>
	public async Task<string> RefreshLicenseAsync(string secret, CancellationToken token)
	{
		var data = await SendAsync(HttpMethod.Post, "/license/refresh", null, secret, token);
		return Str(data, "license");
	}

	public Task SignOutAsync(string secret, CancellationToken token) =>
		SendAsync(HttpMethod.Post, "/device/signout", null, secret, token);

	public Task DeleteAccountAsync(string secret, string confirmEmail, CancellationToken token) =>
		SendAsync(HttpMethod.Post, "/device/account/delete", new { confirmEmail }, secret, token);

	public async Task<CloudProvider[]> ProvidersAsync(CancellationToken token)
	{
		var data = await SendAsync(HttpMethod.Get, "/integrations/providers", null, null, token);
		// EnumerateArray requires a JSON array; "browser" is true only for a JSON true value.
		return data.EnumerateArray().Select(item => new CloudProvider(Str(item, "id"), Str(item, "name"),
			item.TryGetProperty("browser", out var browser) && browser.ValueKind == JsonValueKind.True)).ToArray();
	}

	public async Task<IntegrationStart> StartIntegrationAsync(string secret, string provider, string publicKey, CancellationToken token)
	{
		var data = await SendAsync(HttpMethod.Post, "/integrations/oauth/start",
			new { provider, publicKey }, secret, token);
		var authorize = Str(data, "authorizeUrl");
		// Only an absolute https authorize address is passed on.
		if (!Uri.TryCreate(authorize, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
			throw new PelnotroCloudException("invalid_response", "The PELNOTRO server returned an unsafe sign-in address.");
		return new IntegrationStart(authorize, Str(data, "pollCode"),
			Int(data, "interval", 3), Int(data, "expiresIn", 600));
	}

	/// <summary>Null until the person finishes signing in; the server answers "authorization_pending" until then.</summary>
	public async Task<JsonElement?> PollIntegrationAsync(string secret, string pollCode, SealedBox keys,
		CancellationToken token)
	{
		try
		{
			var data = await SendAsync(HttpMethod.Post, "/integrations/oauth/poll", new { pollCode }, secret, token);
			// Decryption succeeds only with the SealedBox whose PublicKey was sent to
			// StartIntegrationAsync. Here only "authorization_pending" means keep polling.
			return keys.Open(data.GetProperty("sealed"));
		}
		catch (PelnotroCloudException ex) when (ex.Code == "authorization_pending")
		{
			return null;
		}
	}

	/// <summary>Renews an integration's tokens through the server.</summary>
	public async Task<CloudTokens> RefreshIntegrationAsync(string secret, string provider, string refreshToken, CancellationToken token)
	{
		var data = await SendAsync(HttpMethod.Post, "/integrations/oauth/refresh",
			new { provider, refreshToken }, secret, token);
		// ExpiresIn is null when the field is absent, non-numeric or outside the Int32 range.
		return new CloudTokens(Str(data, "accessToken"), Str(data, "refreshToken"),
			data.TryGetProperty("expiresIn", out var expiry) && expiry.ValueKind == JsonValueKind.Number
				&& expiry.TryGetInt32(out var seconds) ? seconds : null);
	}
}
