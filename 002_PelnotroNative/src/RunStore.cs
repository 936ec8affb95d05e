using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelnotro.Native;

/// <summary>
/// The program's JSON store under its data directory: settings, chats, runs with their stage
/// logs, account profiles, templates, tracker connections, approval grants and preferences.
/// Every write goes to a temp file that is then moved over the target, so a reader sees the old
/// file or the whole new one. A file that cannot be read becomes a <see cref="Warnings"/> entry
/// and is treated as missing.
/// </summary>
public sealed class RunStore(string directory) : IDisposable
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pelnotro-agents-hub");

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    readonly Lock gate = new();
    readonly List<string> warnings = [];

    public string DataDirectory { get; } = Directory.CreateDirectory(directory).FullName;
    public string CacheDirectory => Path.Combine(DataDirectory, "cache");
    // AgentSetup.ManagedBins hard-codes DataDirectory/tools, so this must stay the same path.
    public string ToolsDirectory => Path.Combine(DataDirectory, "tools");
    public string BaselineDirectory => Path.Combine(DataDirectory, "baselines");
    public string WorktreeDirectory => Path.Combine(DataDirectory, "worktrees");
    string RunsDirectory => Path.Combine(DataDirectory, "runs");
    string Named(string name) => Path.Combine(DataDirectory, name);

    /// <summary>Files that could not be read since the store opened, for the user to see.</summary>
    public IReadOnlyList<string> Warnings { get { lock (gate) return warnings.ToArray(); } }

    /// <summary>Null when the file is missing; a corrupt file throws <see cref="JsonException"/>.</summary>
    public static T? ReadJson<T>(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;

    public static void WriteJson<T>(string path, T value)
        => WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    static void WriteAtomic(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Access = FileAccess.Write, Mode = FileMode.CreateNew };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>The file's value, or null when it is missing or unreadable (then a warning is kept once).</summary>
    T? Read<T>(string path)
    {
        try { return ReadJson<T>(path); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            var warning = $"Could not read {path}: {ex.Message}";
            lock (gate) if (!warnings.Contains(warning)) warnings.Add(warning);
            return default;
        }
    }

    T[] ReadList<T>(string name) => Read<T[]>(Named(name)) ?? [];

    /// <summary>Replaces the item whose key matches, or appends it, under the store's lock.</summary>
    void Upsert<T>(string name, T item, Func<T, bool> same)
    {
        lock (gate)
        {
            var items = ReadList<T>(name).ToList();
            var index = items.FindIndex(value => same(value));
            if (index >= 0) items[index] = item; else items.Add(item);
            WriteJson(Named(name), items);
        }
    }

    void RemoveWhere<T>(string name, Func<T, bool> match)
    {
        lock (gate) WriteJson(Named(name), ReadList<T>(name).Where(value => !match(value)).ToArray());
    }

    // Settings, preferences and the update feed.
    public WorkflowSettings ReadSettings() => Read<WorkflowSettings>(Named("settings.json")) ?? WorkflowSettings.Default;
    public void SaveSettings(WorkflowSettings settings) { lock (gate) WriteJson(Named("settings.json"), settings); }

    Dictionary<string, string> Preferences() => Read<Dictionary<string, string>>(Named("preferences.json")) ?? [];
    public string? ReadPreference(string key) => Preferences().GetValueOrDefault(key);
    public void SavePreference(string key, string value)
    {
        lock (gate)
        {
            var values = Preferences();
            values[key] = value;
            WriteJson(Named("preferences.json"), values);
        }
    }

    public string ReadUpdateFeed() => ReadPreference("updateFeed") ?? "";
    public void SaveUpdateFeed(string address) => SavePreference("updateFeed", address.Trim());

    public Guid? ReadSelectedSession() => Guid.TryParse(ReadPreference("selectedSession"), out var id) ? id : null;
    public void SaveSelectedSession(Guid id) => SavePreference("selectedSession", id.ToString());

    // Chats. Newest activity first.
    public ChatSession[] ReadSessions()
        => ReadList<ChatSession>("sessions.json").OrderByDescending(session => session.Updated).ToArray();

    public void SaveSession(ChatSession session) => Upsert("sessions.json", session, value => value.Id == session.Id);

    /// <summary>A new untitled chat with these settings, saved before it is returned.</summary>
    public ChatSession CreateSession(WorkflowSettings settings)
    {
        var session = new ChatSession(Guid.NewGuid(), "New chat", DateTimeOffset.Now, settings);
        SaveSession(session);
        return session;
    }

    /// <summary>Deletes the chat together with its runs and their logs.</summary>
    public void DeleteSession(Guid id)
    {
        lock (gate)
        {
            RemoveWhere<ChatSession>("sessions.json", session => session.Id == id);
            foreach (var run in ReadRuns().Where(run => run.SessionId == id))
                Directory.Delete(RunDirectory(run), recursive: true);
        }
    }

    // Runs: runs/<id>/run.json, with each stage's log beside it.
    string RunDirectory(WorkflowRun run) => Path.Combine(RunsDirectory, run.Id.ToString("N"));

    /// <summary>Newest first.</summary>
    public WorkflowRun[] ReadRuns()
    {
        if (!Directory.Exists(RunsDirectory)) return [];
        return Directory.EnumerateDirectories(RunsDirectory)
            .Select(folder => Read<WorkflowRun>(Path.Combine(folder, "run.json")))
            .OfType<WorkflowRun>().OrderByDescending(run => run.Created).ToArray();
    }

    public void Save(WorkflowRun run) => WriteJson(Path.Combine(RunDirectory(run), "run.json"), run);

    /// <summary>
    /// A run still marked Running when the history loads was cut off by a crash or a forced quit:
    /// it is saved as Interrupted, to continue at its current stage. Any other run is returned as it is.
    /// </summary>
    public WorkflowRun RecoverInterrupted(WorkflowRun run)
    {
        if (run.Status != RunStatus.Running) return run;
        var settled = run with
        {
            Status = RunStatus.Interrupted,
            Recovery = Recovery.Continue,
            Detail = "PELNOTRO closed while this stage was running. Continue the pending stage when ready."
        };
        Save(settled);
        return settled;
    }

    /// <summary>Where stage <paramref name="stage"/>'s log is kept: plain UTF-8 text, appended to while it runs.</summary>
    public string StageLogPath(WorkflowRun run, int stage) => Path.Combine(RunDirectory(run), $"stage-{stage}.log");

    public void AppendStageLog(WorkflowRun run, int stage, string text)
    {
        Directory.CreateDirectory(RunDirectory(run));
        File.AppendAllText(StageLogPath(run, stage), text, Encoding.UTF8);
    }

    /// <summary>The stage's stored log, or "" when none was written.</summary>
    public async Task<string> ReadStageLogAsync(WorkflowRun run, int stage, CancellationToken token)
    {
        var path = StageLogPath(run, stage);
        return File.Exists(path) ? await File.ReadAllTextAsync(path, token) : "";
    }

    // Account profiles; each owns a private auth home under profiles/.
    public AccountProfile[] ReadProfiles() => ReadList<AccountProfile>("profiles.json");

    public AccountProfile AddProfile(Agent agent, string name)
    {
        name = name.Trim();
        var profile = new AccountProfile(Guid.NewGuid(), agent, name.Length > 0 ? name : agent + " account");
        Upsert("profiles.json", profile, value => value.Id == profile.Id);
        return profile;
    }

    /// <summary>Removes the profile and its private sign-in folder.</summary>
    public void DeleteProfile(Guid id)
    {
        RemoveWhere<AccountProfile>("profiles.json", profile => profile.Id == id);
        var folder = ProfileDirectory(id);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    string ProfileDirectory(Guid id) => Path.Combine(DataDirectory, "profiles", id.ToString("N"));

    public string EnsureProfileDirectory(AccountProfile profile)
    {
        var folder = ProfileDirectory(profile.Id);
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
        else Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    // User templates (the built-in ones live in WorkflowTemplates.BuiltIn).
    public IEnumerable<WorkflowTemplate> ReadTemplates() => ReadList<WorkflowTemplate>("templates.json");
    public void SaveTemplate(WorkflowTemplate template)
    {
        // The desktop shows an ArgumentException's message next to the template form.
        if (template.Name.Trim().Length == 0) throw new ArgumentException("Enter a name for the template.");
        Upsert("templates.json", template, value => value.Id == template.Id);
    }
    public void DeleteTemplate(string id) => RemoveWhere<WorkflowTemplate>("templates.json", template => template.Id == id);

    // Tracker connections (no secrets), approval grants and worktrees.
    public TrackerConnection[] ReadTrackers() => ReadList<TrackerConnection>("trackers.json");
    public void SaveTrackers(TrackerConnection[] connections) { lock (gate) WriteJson(Named("trackers.json"), connections); }

    public ToolApprovalGrant[] ReadApprovalGrants() => ReadList<ToolApprovalGrant>("approval-grants.json");
    public void SaveApprovalGrants(ToolApprovalGrant[] grants) { lock (gate) WriteJson(Named("approval-grants.json"), grants); }

    public void SaveWorktree(WorktreeInfo worktree) => Upsert("worktrees.json", worktree, value => value.Id == worktree.Id);

    // The last "Verify" result per agent and account profile.
    static string CheckKey(Agent agent, Guid? profileId) => agent + "|" + profileId?.ToString("N");

    public ConnectionCheck? ReadConnectionCheck(Agent agent, Guid? profileId)
        => Read<Dictionary<string, ConnectionCheck>>(Named("connection-checks.json"))?.GetValueOrDefault(CheckKey(agent, profileId));

    public void SaveConnectionCheck(Agent agent, Guid? profileId, ConnectionCheck check)
    {
        lock (gate)
        {
            var checks = Read<Dictionary<string, ConnectionCheck>>(Named("connection-checks.json")) ?? [];
            checks[CheckKey(agent, profileId)] = check;
            WriteJson(Named("connection-checks.json"), checks);
        }
    }

    /// <summary>Replaces every saved check by agent and profile; null forgets them all.</summary>
    public void SaveAgentChecks(Dictionary<string, ConnectionCheck>? checks)
    {
        lock (gate) WriteJson(Named("connection-checks.json"), checks ?? []);
    }

    /// <summary>Nothing stays open between calls: every read and write opens and closes its file.</summary>
    public void Dispose() { }
}
