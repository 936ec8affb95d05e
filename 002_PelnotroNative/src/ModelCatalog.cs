/*
 * Discovers the coding models an agent CLI offers for an account profile and project, caching each
 * result for one minute under the (agent, profile, project) key. LoadAsync picks a source per
 * agent: fixed entries for Freebuff and Gemini, a structured JSON catalog read through
 * ICliCatalogReader for Codex and Claude, and the text output of a "models" command for the
 * others. Both parsers filter out non-coding or unusable entries and check ids with ValidId. They
 * then pass the list to Finish, which removes duplicates, caps the list and throws when nothing is
 * left.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

public sealed class ModelCatalog
{
    private ICommandRunner runner;
    private readonly AccountProfiles accounts;
    /// <summary>
    /// Holds one entry per (agent, profile, project) with the time it was stored. Every successful
    /// load overwrites the entry, including forced refreshes.
    /// </summary>
    private readonly ConcurrentDictionary<(Agent, Guid?, string), (DateTimeOffset At, AgentModels Models)> cache = new();

    public ModelCatalog(RunStore store, ICommandRunner commands) { runner = commands; accounts = new AccountProfiles(store); }

    public async Task<AgentModels> LoadAsync(Agent agent, Guid? profile, string project, bool refresh, CancellationToken token)
    {
        // Runs before the cache check, so the profile is resolved even when a cached list is
        // returned.
        accounts.Resolve(agent, profile);
        var key = (agent, profile, project);
        // An entry stored at 10:00:00 is served until just before 10:01:00. When refresh is true
        // the cache is never read.
        if (!refresh && cache.TryGetValue(key, out var cached) && DateTimeOffset.UtcNow - cached.At < TimeSpan.FromMinutes(1))
            return cached.Models;

        AgentModels result;
        if (agent == Agent.Freebuff) result = new(Array.Empty<AgentModel>(), "Choose the model inside Freebuff's interactive terminal.");
        else if (agent == Agent.Gemini) result = new([new AgentModel("auto", "Auto · Gemini CLI routing")], "Gemini CLI routes Auto to its available coding models. Use /model in Gemini for account-specific choices.");
        else if (agent is Agent.Codex or Agent.Claude)
        {
            // Only runners that also implement ICliCatalogReader can discover Codex and Claude
            // models.
            if (runner is not ICliCatalogReader reader) throw new InvalidOperationException("This CLI runner cannot discover models.");
            // Codex starts its app server over stdio. Claude runs in print mode with stream-json
            // input and output under the plan permission mode.
            var arguments = agent == Agent.Codex ? new[] { "app-server", "--listen", "stdio://" }
                : new[] { "--print", "--verbose", "--input-format", "stream-json", "--output-format", "stream-json", "--permission-mode", "plan" };
            var command = accounts.Scope(new Command(AgentCli.Executable(agent), arguments, CaptureLimit: 1_000_000), accounts.Resolve(agent, profile));
            var data = await reader.ReadCatalogAsync(command, agent, project, token);
            result = ParseStructured(agent, data);
        }
        else
        {
            // Antigravity gets only "models". Other CLIs get verbose output and add "--refresh"
            // only when a refresh was requested.
            string[] args = agent == Agent.Antigravity ? ["models"] : refresh ? ["models", "--verbose", "--refresh"] : ["models", "--verbose"];
            var command = accounts.Scope(new Command(AgentCli.Executable(agent), args, CaptureLimit: 16_000_000), accounts.Resolve(agent, profile));
            var result2 = await runner.RunAsync(command, project, TimeSpan.FromSeconds(25), cancellation: token);
            // Truncated output is rejected as well as a non-zero exit, because a partial listing
            // could drop models or cut a JSON block in half.
            if (result2.ExitCode != 0 || result2.OutputTruncated) throw new InvalidOperationException($"Could not load {agent} coding models. Check the CLI installation and account in Connections, then refresh.");
            result = ParseLines(agent, result2.Output);
            if (agent == Agent.Antigravity) result = EffortSelection.ExpandAntigravity(result);
        }
        // Written only after parsing succeeds; a throw leaves any earlier entry in place.
        cache[key] = (DateTimeOffset.UtcNow, result);
        return result;
    }

    /// <summary>
    /// Requires 1 to 120 characters with an alphanumeric first character. For example
    /// "openai/gpt-5" passes and "-x" fails.
    /// </summary>
    public static bool ValidId(string id) => Regex.IsMatch(id, @"^[a-zA-Z0-9][a-zA-Z0-9._:/#()\-]{0,119}$");
    /// <summary>
    /// Uses a case-insensitive substring match, so "text-embedding-3" is excluded through "embed".
    /// </summary>
    private static bool Coding(string id) => !Regex.IsMatch(id, "embed|rerank|whisper|transcrib|text-to-speech|image|vision-only|audio-only|tts", RegexOptions.IgnoreCase);

    public static AgentModels ParseStructured(Agent agent, JsonElement data)
    {
        var models = new List<AgentModel>();
        foreach (var item in data.EnumerateArray())
        {
            // A flag excludes the entry only when it is explicitly true or false; a missing flag
            // keeps it.
            if (item.TryGetProperty("hidden", out var hidden) && hidden.ValueKind == JsonValueKind.True) continue;
            if (item.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.False) continue;
            // Claude puts the id in "value" and Codex in "model". Either falls back to "id".
            var id = AgentCli.ReadString(item, agent == Agent.Claude ? "value" : "model"); if (id.Length == 0) id = AgentCli.ReadString(item, "id");
            var name = AgentCli.ReadString(item, "displayName");
            if (!ValidId(id) || !Coding(id)) continue;
            if (item.TryGetProperty("capabilities", out var capabilities) && capabilities.TryGetProperty("toolcall", out var toolCall) && toolCall.ValueKind == JsonValueKind.False) continue;
            var levels = new List<string>();
            // Accepts two effort shapes: objects carrying "reasoningEffort", or plain string
            // arrays. Both are filtered by EffortSelection.Valid and deduplicated.
            if (item.TryGetProperty("supportedReasoningEfforts", out var reasoning) && reasoning.ValueKind == JsonValueKind.Array)
                levels.AddRange(reasoning.EnumerateArray().Select(e => AgentCli.ReadString(e, "reasoningEffort")));
            if (item.TryGetProperty("supportedEffortLevels", out var effort) && effort.ValueKind == JsonValueKind.Array)
                levels.AddRange(effort.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
            // The "default" id is stored with an empty Id and is shown as "default" unless
            // displayName is set.
            bool defaultModel = id == "default" || item.TryGetProperty("isDefault", out var flag) && flag.ValueKind == JsonValueKind.True;
            var description = AgentCli.ReadString(item, "description");
            models.Add(new AgentModel(id == "default" ? "" : id, name.Length == 0 ? id : name, levels.Where(EffortSelection.Valid).Distinct().ToArray(),
                defaultModel, description.Length > 200 ? description[..200] : description));
        }
        return Finish(models, $"Live {agent} CLI catalog for this account. Availability and quota are checked by the provider when a task runs.");
    }

    public static AgentModels ParseLines(Agent agent, string output)
    {
        // Strips ANSI CSI escape sequences such as colour codes before parsing.
        output = Regex.Replace(output, @"\x1B\[[0-?]*[ -/]*[@-~]", "");
        var models = new List<AgentModel>();
        var lines = output.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (agent == Agent.Antigravity)
            {
                // Expects an id, then tabs or at least two spaces, then a name. For example
                // "gemini-pro   Gemini Pro" gives id "gemini-pro".
                var match = Regex.Match(line, @"^([a-z][a-z0-9.\-]+)(?:\t+|\s{2,})(.+)$", RegexOptions.IgnoreCase);
                if (match.Success && ValidId(match.Groups[1].Value) && Coding(match.Groups[1].Value))
                    models.Add(new AgentModel(match.Groups[1].Value, match.Groups[2].Value.Trim(), EffortSelection.AntigravityLevels(match.Groups[1].Value)));
                continue;
            }
            // For other CLIs, a model line must be a bare provider/model id.
            if (!line.Contains('/') || !ValidId(line) || !Coding(line)) continue;
            var active = true; var levels = Array.Empty<string>();
            if (i + 1 < lines.Length && lines[i + 1].TrimStart().StartsWith('{'))
            {
                var json = "";
                // Appends lines until the text parses as one complete JSON document; a
                // JsonException just means more lines are needed. Setting i to j skips the
                // consumed block. If no prefix ever parses, i stays unchanged.
                for (int j = i + 1; j < lines.Length; j++)
                {
                    json += lines[j] + "\n";
                    try
                    {
                        using var document = JsonDocument.Parse(json);
                        var root = document.RootElement;
                        // Deprecated or retired models and models without tool calls are dropped.
                        var status = AgentCli.ReadString(root, "status"); if (status is "deprecated" or "retired") active = false;
                        if (root.TryGetProperty("capabilities", out var caps) && caps.TryGetProperty("toolcall", out var tool)) active &= tool.ValueKind != JsonValueKind.False;
                        if (root.TryGetProperty("tool_call", out var toolCall)) active &= toolCall.ValueKind != JsonValueKind.False;
                        if (root.TryGetProperty("variants", out var variants) && variants.ValueKind == JsonValueKind.Object)
                            levels = variants.EnumerateObject().Select(e => e.Name).Where(EffortSelection.Valid).ToArray();
                        i = j; break;
                    }
                    catch (JsonException) { }
                }
            }
            if (active) models.Add(new AgentModel(line, line, levels));
        }
        return Finish(models, $"Discovered {agent} coding models. Connect the corresponding provider in Connections; model listings do not guarantee account quota.");
    }

    private static AgentModels Finish(List<AgentModel> models, string detail)
    {
        // DistinctBy keeps the first entry for each Id, then at most 500 are kept.
        var unique = models.DistinctBy(m => m.Id).Take(500).ToArray();
        if (unique.Length == 0) throw new InvalidOperationException("The CLI returned no selectable coding models. Sign in and refresh, or use CLI default.");
        return new AgentModels(unique, detail);
    }
}
