using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

// Permissions you saved, and the rules for which confirmation prompts are safe to
// answer for you. Deliberately narrow: only the builder's OWN browser server, on
// its exact tools, and only when the request names every argument it sends (a
// `requestedSchema` with no editable fields is the SDK's proof that there is
// nothing hidden to change). Anything else is always asked.
public sealed record ToolApprovalGrant(Guid Id,
    Guid? ConversationId,
    string Project,
    Guid? ProfileId,
    string Tool,
    DateTimeOffset Created);

/// <summary>
/// Every read-modify-save of the grant list runs under one lock, so two concurrent Allow or Revoke
/// calls cannot overwrite each other's changes.
/// </summary>
public sealed class ApprovalGrants
{
    private readonly RunStore store;
    private readonly object gate = new();

    /// <summary>
    /// Anchored with \A and \z, so extra text before or after the sentence fails the match; the
    /// tool name is limited to 60 lowercase letters or underscores after "browser_".
    /// </summary>
    private static readonly Regex ToolPrompt = new(
        @"\AAllow the pelnotro_browser MCP server to run tool ""(browser_[a-z_]{1,60})""\?\z",
        RegexOptions.CultureInvariant);

    public ApprovalGrants(RunStore store)
    {
        this.store = store;
    }

    // The one prompt we will ever answer for you. Returns the actual tool so a
    // changed prompt (new tool, lookalike text) can never match a saved grant.
    public static bool BrowserTool(AgentRequest request, out string tool)
    {
        // Set first because an out parameter must be assigned on every path, including each early
        // return.
        tool = "";
        var p = request.Parameters;
        if (request.Method != "mcpServer/elicitation/request"
            || p.ValueKind != JsonValueKind.Object
            || request.ConversationId is null
            || !Path.IsPathFullyQualified(request.Project)
            || Read(p, "serverName") != "pelnotro_browser"
            || Read(p, "mode") is not ("form" or "openai/form" or "openaiForm")
            || !p.TryGetProperty("requestedSchema", out var schema)
            || schema.ValueKind != JsonValueKind.Object
            || Read(schema, "type") != "object"
            || !schema.TryGetProperty("properties", out var properties)
            || properties.ValueKind != JsonValueKind.Object
            || properties.EnumerateObject().Any()
            || (schema.TryGetProperty("required", out var required)
                && required.ValueKind != JsonValueKind.Null
                && (required.ValueKind != JsonValueKind.Array || required.GetArrayLength() != 0)))
            return false;
        // Read returns "" for a missing or non-string message, which the anchored pattern never
        // matches.
        var message = ToolPrompt.Match(Read(p, "message"));
        if (!message.Success) return false;
        tool = message.Groups[1].Value;
        return true;
    }

    public ToolApprovalGrant[] List()
    {
        lock (gate) return store.ReadApprovalGrants();
    }

    /// <summary>
    /// A grant with no conversation applies to every chat; otherwise it must name this request's
    /// conversation.
    /// </summary>
    public bool Allows(AgentRequest request)
    {
        if (!BrowserTool(request, out var tool)) return false;
        lock (gate)
            return store.ReadApprovalGrants().Any(grant =>
                Matches(grant, request, tool)
                && (grant.ConversationId is null || grant.ConversationId == request.ConversationId));
    }

    // Accept `request`. `always` saves the permission AND retires any narrower
    // this-chat-only permission for the same tool; a this-chat permission already
    // plus a repeat prompt does nothing.
    public void Allow(AgentRequest request, bool always)
    {
        if (!BrowserTool(request, out var tool))
            throw new ArgumentException("Only managed browser tool confirmations can be remembered.");
        lock (gate)
        {
            var current = store.ReadApprovalGrants();
            // An existing forever grant covers any request; a this-chat grant stops the save only
            // when always is false, so choosing always still upgrades it.
            if (current.Any(grant => Matches(grant, request, tool)
                && (grant.ConversationId is null || !always && grant.ConversationId == request.ConversationId)))
                return;
            // The cap is checked before the replaced this-chat grants are dropped, so a full list
            // refuses even an upgrade that would not grow it.
            if (current.Length >= 1000)
                throw new InvalidOperationException("The saved permission list is full. Revoke unused permissions in Connections.");
            if (always) current = current.Where(grant => !Matches(grant, request, tool)).ToArray();
            store.SaveApprovalGrants([.. current, new ToolApprovalGrant(Guid.NewGuid(),
                always ? null : request.ConversationId, request.Project, request.ProfileId,
                tool, DateTimeOffset.UtcNow)]);
        }
    }

    public void Revoke(Guid id)
    {
        lock (gate) store.SaveApprovalGrants(store.ReadApprovalGrants().Where(grant => grant.Id != id).ToArray());
    }

    public void RevokeAll()
    {
        lock (gate) store.SaveApprovalGrants([]);
    }

    /// <summary>
    /// Project paths compare case-insensitively on Windows only, matching how that file system
    /// treats them.
    /// </summary>
    private static bool Matches(ToolApprovalGrant grant, AgentRequest request, string tool)
        => grant.Tool == tool
           && grant.ProfileId == request.ProfileId
           && string.Equals(grant.Project, request.Project,
               OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Gives "" for anything that is not a string property on an object, so callers compare one
    /// value instead of checking kinds.
    /// </summary>
    private static string Read(JsonElement value, string property)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(property, out var field)
            && field.ValueKind == JsonValueKind.String
            ? field.GetString() ?? "" : "";

    // Answer with a plain `accept` and an empty content object.
    public static object Accept() => new { action = "accept", content = new { } };
}
