using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

/// <summary>The newest version the download folder offers for this computer,
/// and where to fetch + verify it.</summary>
public sealed record UpdateInfo(
    string Version,
    string FileName,
    Uri Url,
    string Sha256,
    long Size);

/// <summary>Reads and installs updates from an https download folder the
/// publisher keeps. It holds, per platform, the newest installer (an .exe,
/// .dmg, or .deb) plus two small text files — release.json (version + file
/// sizes) and SHA256SUMS — found by address. The installer itself is never
/// parsed: it is only downloaded after it matches its published size and
/// checksum.</summary>
public static class UpdateChecker
{
    private static readonly Regex SafeName = new(
        @"^pelnotro-agents-hub-native-\d+(\.\d+){1,3}-(linux-x64\.deb|win-x64\.exe|osx-arm64\.dmg|osx-x64\.dmg)$",
        RegexOptions.Compiled);

    /// <summary>The installer this machine should download: .deb on Linux,
    /// .dmg on macOS (Apple silicon or Intel), .exe on Windows.</summary>
    public static string PlatformSuffix
    {
        get
        {
            if (OperatingSystem.IsWindows()) return "win-x64.exe";
            if (OperatingSystem.IsMacOS())
                return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                    ? "osx-arm64.dmg"
                    : "osx-x64.dmg";
            return "linux-x64.deb";
        }
    }

    private static Uri FeedFolder(string feed)
    {
        if (!Uri.TryCreate(feed.Trim(), UriKind.Absolute, out var uri))
            throw new ArgumentException("Enter the https address of your download folder.");
        // Plain http is allowed only for loopback addresses, for local testing.
        var isLocalTest = uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host is "localhost");
        if (uri.Scheme != Uri.UriSchemeHttps && !isLocalTest)
            throw new ArgumentException("Update feeds must use https.");

        // Keep the folder's own path as the directory the files live in.
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }

    private static async Task<string> TextAsync(HttpClient http, Uri uri, CancellationToken token)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The update feed answered {(int)response.StatusCode} for {uri.Segments[^1]}.");
        // These are tiny manifests, so reject anything larger.
        const int ManifestLimit = 64 * 1024;
        // The whole body is read before the limit is tested, so the limit bounds what is parsed,
        // not what is received.
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        if (bytes.Length > ManifestLimit)
            throw new InvalidOperationException("The update feed returned an unexpectedly large file.");
        return Encoding.UTF8.GetString(bytes);
    }

    private static Version ParseVersion(string text) =>
        Version.TryParse(text.Trim().TrimStart('v'), out var version)
            ? version
            : throw new InvalidOperationException("“" + text + "” is not a version number.");

    /// <summary>Returns the update for this platform, or null when the folder
    /// offers nothing newer than <paramref name="currentVersion"/>. The
    /// publisher keeps release.json (version + file sizes) and SHA256SUMS
    /// (checksums) in the folder.</summary>
    public static async Task<UpdateInfo?> CheckAsync(
        HttpClient http, string feed, string currentVersion, CancellationToken token, string? suffix = null)
    {
        // Callers may pass another suffix to check a different platform's installer.
        suffix ??= PlatformSuffix;
        var folder = FeedFolder(feed);

        var manifest = JsonDocument.Parse(await TextAsync(http, new Uri(folder, "release.json"), token));
        string version;
        using (manifest)
        {
            version = manifest.RootElement.GetProperty("version").GetString() ?? "";
            // Both sides accept a leading "v", so "v1.2" and "1.2" compare equal; an unparseable
            // version throws.
            if (ParseVersion(version) <= ParseVersion(currentVersion)) return null;
            // A newer version with no size for this platform counts as no update.
            if (!manifest.RootElement.TryGetProperty("sizes", out var sizes) ||
                !sizes.TryGetProperty(suffix, out var sizeNode) ||
                !sizeNode.TryGetInt64(out var size)) return null;

            var fileName = $"pelnotro-agents-hub-native-{version}-{suffix}";

            var checksums = await TextAsync(http, new Uri(folder, "SHA256SUMS"), token);
            // Lines follow the "hash, two spaces, name" layout; lines for other files or in other
            // layouts are skipped, and the first match wins.
            var sha = checksums.Split('\n')
                .Select(line => line.Trim().Split("  ", 2))
                .Where(parts => parts.Length == 2 && parts[1].Trim() == fileName)
                .Select(parts => parts[0].Trim().ToLowerInvariant())
                .FirstOrDefault();
            // A missing line or a hash that is not 64 hex digits ends the check with an error, so
            // no update is offered without a checksum.
            if (sha is null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
                throw new InvalidOperationException(
                    "This update was published without a checksum, so PELNOTRO will not download it.");

            return new UpdateInfo(version, fileName, new Uri(folder, fileName), sha, size);
        }
    }

    /// <summary>Downloads the installer to <paramref name="folder"/>, refusing
    /// anything whose size or SHA-256 differs from the published values.</summary>
    public static async Task<string> DownloadAsync(
        HttpClient http, UpdateInfo update, string folder, IProgress<double>? progress, CancellationToken token)
    {
        // The name is rebuilt from the feed's version text, so it is checked against a fixed
        // pattern before it becomes a path; a version holding path separators or other characters
        // cannot match.
        if (!SafeName.IsMatch(update.FileName))
            throw new ArgumentException("Unexpected installer file name.");

        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, update.FileName);
        var partial = target + ".part";
        try
        {
            using var response = await http.GetAsync(
                update.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1024 * 80];
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    total += read;
                    // Stops as soon as the stream passes the published size, so a server that
                    // keeps sending cannot fill the disk before the final check.
                    if (total > update.Size) throw new InvalidDataException("The download is larger than the published size.");
                    hasher.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    // Max(1, …) avoids dividing by zero when the published size is 0.
                    progress?.Report((double)total / Math.Max(1, update.Size));
                }
            }
            // A short download passes the loop, so the exact size is checked here together with
            // the hash.
            if (total != update.Size ||
                !Convert.ToHexString(hasher.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download does not match its published checksum, so it was discarded.");

            // Only a fully verified file ever gets the installer's name; an earlier copy with the
            // same name is replaced.
            File.Move(partial, target, overwrite: true);
            return target;
        }
        finally
        {
            // Runs after a failed check, an exception or a cancel; after a successful move the
            // .part file no longer exists, so nothing is deleted.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }
}
