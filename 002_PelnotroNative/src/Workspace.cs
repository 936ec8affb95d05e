using System.Security.Cryptography;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>
/// Fingerprints project files, previews single files and compares snapshots. Directory names in
/// Ignored are skipped at any depth, and names are matched case-insensitively.
/// </summary>
internal sealed class Workspace
{
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", ".idea", ".vs", ".venv", ".gradle", ".svelte-kit",
        ".pnpm-store", "node_modules", "vendor", "bin", "obj", "dist", "build", "coverage", "artifacts",
        ".pytest_cache", "__pycache__", ".cache", ".next", ".nuxt", ".mypy_cache", ".ruff_cache",
        ".tox", ".nox", ".turbo", ".parcel-cache", ".angular", ".nyc_output", ".vite", ".sass-cache",
        ".phpunit.cache"
    };
    private static readonly HashSet<string> IgnoredFiles = new(StringComparer.OrdinalIgnoreCase)
    { ".DS_Store", "Thumbs.db", ".eslintcache", ".phpunit.result.cache", ".coverage", ".stylelintcache" };
    private readonly ICommandRunner commands;
    public Workspace(ICommandRunner commands) => this.commands = commands;

    public async Task<Dictionary<string, string>> CaptureAsync(string project, CancellationToken token)
    {
        // -c and -o list tracked plus untracked files while --exclude-standard honours ignore
        // rules. -z keeps paths with spaces or newlines intact.
        CommandResult result = await commands.RunAsync(new("git", ["ls-files", "-z", "-c", "-o", "--exclude-standard"], CaptureLimit: 1_000_000), project, TimeSpan.FromSeconds(10), cancellation: token);
        // A truncated listing would make files look deleted, so it fails instead of returning a
        // partial snapshot.
        if (result.TimedOut || result.OutputTruncated) throw new InvalidOperationException("Git file discovery timed out or exceeded the workspace limit.");
        // A non-zero exit, as outside a repository, falls back to a manual directory walk.
        IEnumerable<string> paths = result.ExitCode == 0
            ? result.Output.TrimEnd('\r', '\n').Split('\0', StringSplitOptions.RemoveEmptyEntries)
            : EnumerateFiles(project, token);
        var snapshot = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string file in paths)
        {
            token.ThrowIfCancellationRequested();
            string[] parts = file.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Skips empty, dot and parent segments, ignored directories, .env files, caches and
            // rooted paths, so every key stays relative and inside the project.
            if (parts.Any(part => part is "" or "." or ".." || Ignored.Contains(part))
                || parts[^1].Equals(".env", StringComparison.OrdinalIgnoreCase) || parts[^1].StartsWith(".env.", StringComparison.OrdinalIgnoreCase)
                || IgnoredFiles.Contains(parts[^1]) || parts[^1].EndsWith(".pyc", StringComparison.OrdinalIgnoreCase) || Path.IsPathRooted(file)) continue;
            // Keys always use '/' so snapshots from Git and from the directory walk compare equal.
            string normalized = string.Join('/', parts);
            // The first occurrence of a normalized path wins and later duplicates are dropped.
            if (snapshot.ContainsKey(normalized)) continue;
            // The cap applies before hashing, so the 30,001st distinct eligible path throws.
            if (snapshot.Count >= 30_000) throw new InvalidOperationException("The workspace contains more than 30,000 files eligible for verification.");
            string absolute = project;
            bool unsafePath = false;
            // Each segment is checked from the project root down, so a linked or vanished
            // directory anywhere in the path excludes the file.
            foreach (string part in parts)
            {
                absolute = Path.Combine(absolute, part);
                if (!File.Exists(absolute) && !Directory.Exists(absolute)) { unsafePath = true; break; }
                if (File.GetAttributes(absolute).HasFlag(FileAttributes.ReparsePoint)) { unsafePath = true; break; }
            }
            if (unsafePath || !File.Exists(absolute)) continue;
            await using var stream = new FileStream(absolute, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // 104857600 bytes is 100 × 1024 × 1024.
            if (stream.Length > 104857600) throw new InvalidOperationException($"Workspace file exceeds the 100 MB verification limit: {normalized}");
            // Values are uppercase hex SHA-256, 64 characters per file.
            snapshot.Add(normalized, Convert.ToHexString(await SHA256.HashDataAsync(stream, token)));
        }
        return snapshot;
    }

    /// <summary>Returns a bounded unified diff for the current Git worktree, or UTF-8 content when no diff exists.</summary>
    public async Task<string> PreviewAsync(string project, string path, CancellationToken token)
    {
        // Review paths use '/' only. A segment holding either native separator is rejected so it
        // can't hide extra levels.
        string[] parts = path.Split('/');
        if (Path.IsPathRooted(path) || parts.Any(part => part is "" or "." or ".." || part.Contains(Path.DirectorySeparatorChar) || part.Contains(Path.AltDirectorySeparatorChar)))
            throw new ArgumentException("Invalid review file path.");
        // Any segment starting with '.' blocks the preview, which covers .env, .ssh and similar
        // folders.
        if (parts.Any(part => part.StartsWith('.') || part.EndsWith(".pem", StringComparison.OrdinalIgnoreCase) || part.EndsWith(".key", StringComparison.OrdinalIgnoreCase) || part.Contains("credential", StringComparison.OrdinalIgnoreCase)))
            return "Preview is unavailable for hidden or credential files.";
        string absolute = project;
        // Missing segments are allowed here so a deleted file can still get its Git diff.
        foreach (string part in parts)
        {
            absolute = Path.Combine(absolute, part);
            FileAttributes? attributes = AttributesOrNull(absolute);
            if (attributes is { } value && value.HasFlag(FileAttributes.ReparsePoint))
                return "Preview is unavailable for symbolic links.";
        }
        // --literal-pathspecs stops Git reading wildcards in the path. --no-ext-diff and
        // --no-textconv keep configured external programs from running.
        CommandResult diff = await commands.RunAsync(new("git", ["--literal-pathspecs", "diff", "--no-ext-diff", "--no-textconv", "--no-color", "HEAD", "--", path], CaptureLimit: 1_000_000), project, TimeSpan.FromSeconds(8), cancellation: token);
        if (diff.ExitCode == 0 && !string.IsNullOrWhiteSpace(diff.Output)) return "Working tree compared with Git HEAD\n\n" + AgentCli.Excerpt(diff.Output, 64_000);
        if (!File.Exists(absolute) && !Directory.Exists(absolute)) return "This file was deleted or is no longer available.";
        if (Directory.Exists(absolute)) return "This path is a directory.";
        await using var stream = new FileStream(absolute, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        // Reads at most 64,000 bytes. A 200,000-byte file yields a 64,000-byte buffer and the
        // "(first 64 KB)" note.
        var buffer = new byte[Math.Min(stream.Length, 64_000L)];
        int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, token);
        string text = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
        // A NUL or replacement character marks binary or non-UTF-8 data. A multibyte character cut
        // at the 64,000-byte boundary also produces one.
        return text.Contains('\0') || text.Contains('�') ? "A text preview is unavailable for this file." : "Current file contents" + (stream.Length > read ? " (first 64 KB)" : "") + "\n\n" + text;
    }

    private static FileAttributes? AttributesOrNull(string path)
    {
        try { return File.GetAttributes(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Depth-first walk using an explicit stack. Linked entries are never followed and ignored
    /// directory names are not entered.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string project, CancellationToken token)
    {
        var directories = new Stack<string>();
        directories.Push(project);
        while (directories.TryPop(out string? directory))
        {
            foreach (FileSystemInfo item in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                token.ThrowIfCancellationRequested();
                if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (item is DirectoryInfo) { if (!Ignored.Contains(item.Name)) directories.Push(item.FullName); }
                else yield return Path.GetRelativePath(project, item.FullName);
            }
        }
    }

    /// <summary>
    /// Only paths and hashes are compared, and the counts stay 0. The output is sorted ordinally so
    /// the order is stable.
    /// </summary>
    public static FileChange[] Changes(Dictionary<string, string> before, Dictionary<string, string> after)
    {
        var result = new List<FileChange>();
        foreach ((string path, string hash) in after)
        {
            if (!before.TryGetValue(path, out string? previous)) result.Add(new(path, "added", 0, 0, ""));
            else if (hash != previous) result.Add(new(path, "modified", 0, 0, ""));
        }
        result.AddRange(before.Keys.Where(path => !after.ContainsKey(path)).Select(path => new FileChange(path, "deleted", 0, 0, "")));
        return result.OrderBy(change => change.Path, StringComparer.Ordinal).ToArray();
    }
}
