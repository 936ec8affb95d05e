/*
 * Stores and lists browser screenshots in a per-run, per-stage evidence folder under the run
 * store's cache. DirectoryFor creates the folder, SaveMcpImages writes image items from a tool
 * result into it, and Images collects them back for every stage of a run. Before any read or
 * write, SafeDirectory checks that no folder on the path is missing or a link.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>A browser screenshot that belongs to one stage of one workflow run.</summary>
public sealed record PreviewImage(string Path, int StageIndex, DateTimeOffset Modified);

/// <summary>Reads and creates the workflow-private evidence folders used by PELNOTRO's app browser.</summary>
public static class PreviewEvidence
{
    /// <summary>
    /// Stage folders are one-based, so index 0 gives stage-1. The run id uses the N format, which
    /// is 32 hex digits without hyphens.
    /// </summary>
    public static string DirectoryFor(RunStore store, WorkflowRun run, int index)
    {
        var directory = Path.Combine(store.CacheDirectory, "browser-tools", "sessions",
            run.Id.ToString("N"), $"stage-{index + 1}", "evidence");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns how many new files were written. At most 20 content items are examined, and writing
    /// stops once the folder holds 80 files.
    /// </summary>
    public static int SaveMcpImages(string folder, JsonElement result)
    {
        if (!SafeDirectory(folder) || !result.TryGetProperty("content", out var content) ||
            content.ValueKind != JsonValueKind.Array) return 0;
        var saved = 0;
        foreach (var item in content.EnumerateArray().Take(20))
        {
            if (AgentCli.ReadString(item, "type") != "image") continue;
            var mime = AgentCli.ReadString(item, "mimeType");
            var data = AgentCli.ReadString(item, "data");
            if (mime is not ("image/png" or "image/jpeg") ||
                data.Length is < 1 or > 16_000_000) continue;

            // Reserve a fixed number of file names before Base64 decoding. An unbounded file
            // count could make the directory or startup scan expensive.
            if (Directory.EnumerateFiles(folder).Take(81).Count() >= 80) break;

            byte[] bytes;
            try { bytes = Convert.FromBase64String(data); }
            catch (FormatException) { continue; }
            // Decoded images are limited to 12,000,000 bytes, the same limit SafeImage applies
            // when reading.
            if (bytes.Length is < 1 or > 12_000_000) continue;
            // The name uses the first 20 hex digits of the SHA-256 of the bytes, so an identical
            // image maps to an existing file name.
            var name = "figma-" + Convert.ToHexString(SHA256.HashData(bytes))[..20].ToLowerInvariant()
                + (mime == "image/png" ? ".png" : ".jpg");
            var path = Path.Combine(folder, name);
            try
            {
                // CreateNew throws IOException when the name already exists, so duplicates are
                // skipped and not counted.
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                file.Write(bytes);
                saved++;
            }
            catch (IOException) { }
        }
        return saved;
    }

    /// <summary>
    /// Reads at most 500 files per stage and returns the 80 newest by last write time. Each image
    /// is tagged with its zero-based stage index.
    /// </summary>
    public static PreviewImage[] Images(RunStore store, WorkflowRun run)
    {
        var root = Path.Combine(store.CacheDirectory, "browser-tools", "sessions", run.Id.ToString("N"));
        if (!SafeDirectory(root)) return [];
        var images = new List<PreviewImage>();
        for (var index = 0; index < run.Stages.Length; index++)
        {
            var folder = Path.Combine(root, $"stage-{index + 1}", "evidence");
            if (!SafeDirectory(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder).Take(500))
            {
                if (!SafeImage(file)) continue;
                images.Add(new PreviewImage(file, index, File.GetLastWriteTimeUtc(file)));
            }
        }
        return images.OrderByDescending(file => file.Modified).Take(80).ToArray();
    }

    public static bool SafeImage(string file)
    {
        // The path must be absolute, and every parent folder must pass SafeDirectory.
        if (!Path.IsPathFullyQualified(file) || !SafeDirectory(Path.GetDirectoryName(file)!)) return false;
        var info = new FileInfo(file);
        if (!info.Exists || info.LinkTarget is not null || 0 != (info.Attributes & FileAttributes.ReparsePoint))
            return false;
        var size = info.Length;
        if (size <= 0 || size > 12_000_000) return false;
        string extension = Path.GetExtension(file).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg";
    }

    /// <summary>
    /// Walks from the folder up to the filesystem root; any missing ancestor, link or reparse point
    /// rejects the whole path.
    /// </summary>
    static bool SafeDirectory(string directory)
    {
        var item = new DirectoryInfo(directory);
        while (item is not null)
        {
            if (!item.Exists || item.LinkTarget is not null ||
                0 != (item.Attributes & FileAttributes.ReparsePoint)) return false;
            item = item.Parent;
        }
        return true;
    }
}
