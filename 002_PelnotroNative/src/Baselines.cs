/*
 * Keeps the pre-run contents of text files, keyed by their hash, so later diffs have something to
 * compare against. SaveAsync copies each snapshotted file not already stored into a folder named
 * by its hash prefix, skipping missing, oversized or non-UTF-8 files, then prunes the store. Load
 * reads a stored baseline back by hash.
 */
using System.Text;
using System.Text.Json;

namespace Pelnotro.Native;

public sealed record DiffLine(char Kind, int OldNumber, int NewNumber, string Text);

public sealed record FileDiff(DiffLine[] Lines, int Added, int Removed, string Note);

/// <summary>
/// Content-addressed store of pre-run contents for text files (sha256 of the exact bytes the
/// extension snapshotted, recorded in the manifest). Binary or oversized files aren't stored;
/// their diffs just report that. The store is pruned by total size, least recently written first.
/// </summary>
internal sealed class TextBaselines
{
    private readonly string directory;

    private const int MaxFileBytes = 400_000;
    private const int MaxFilesPerSave = 6_000;
    private const long MaxStoreBytes = 300L * 1024 * 1024;

    public TextBaselines(string directory) => this.directory = directory;

    /// <summary>
    /// Files are spread over subfolders named by the first two hash characters, so the hash must be
    /// at least two characters long.
    /// </summary>
    private string PathFor(string hash) => Path.Combine(directory, hash[..2], hash);

    public async Task SaveAsync(string project, Dictionary<string, string> snapshot, CancellationToken token)
    {
        var saved = 0;
        foreach (var (relative, hash) in snapshot)
        {
            token.ThrowIfCancellationRequested();
            var target = PathFor(hash);
            if (File.Exists(target)) { continue; }
            // The counter rises before a file is read, so files later skipped as too large or
            // binary still count toward the cap.
            if (++saved > MaxFilesPerSave) { break; } // more than we were going to track anyway
            try
            {
                var path = Path.Combine(project, relative.Replace('/', Path.DirectorySeparatorChar));
                var info = new FileInfo(path);
                if (!info.Exists || info.Length > MaxFileBytes) { continue; }
                var bytes = await File.ReadAllBytesAsync(path, token);
                if (!LooksLikeText(bytes)) { continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await File.WriteAllBytesAsync(target, bytes, token);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        Prune();
    }

    public string? Load(string hash)
    {
        // Only a 64-hex-digit hash becomes a path; any other string returns null.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit) || !File.Exists(PathFor(hash))) { return null; }
        return Encoding.UTF8.GetString(File.ReadAllBytes(PathFor(hash)));
    }

    public static bool LooksLikeText(byte[] bytes)
    {
        if (bytes.Contains((byte)0)) { return false; }
        // The decoder is set to throw on invalid bytes, so any malformed UTF-8 sequence marks the
        // file as binary.
        try { new UTF8Encoding(false, true).GetString(bytes); return true; }
        catch (ArgumentException) { return false; }
    }

    private void Prune()
    {
        try
        {
            if (!Directory.Exists(directory)) { return; }
            // Files are sorted oldest write first. For example, a 310 MiB store loses its oldest 4
            // MiB file, then a 7 MiB file, and stops at 299 MiB.
            var files = new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories)
                .OrderBy(file => file.LastWriteTimeUtc).ToList();
            var total = files.Sum(file => file.Length);
            foreach (var file in files)
            {
                if (total <= MaxStoreBytes) { break; }
                total -= file.Length;
                file.Delete();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
