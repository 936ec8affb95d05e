/*
 * Installs a native agent release for the current OS and CPU into the tools directory. EnsureAsync
 * wraps InstallAsync and turns HttpRequestException into InvalidOperationException. InstallAsync
 * reads the release manifest and checks its version, download URL and SHA-512 checksum. If the
 * release's agy file already exists, it returns at once. Otherwise DownloadAsync fetches the
 * archive, resuming a partial file when possible. The archive is then hash-checked and extracted
 * into a uniquely named staging directory, which is renamed to the version directory that Bins
 * later lists. One 20-minute deadline token spans the metadata request, download, hashing and
 * extraction.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>Installs Antigravity's official native release after verifying its Google checksum, without starting its replacement installer or global shell setup.</summary>
public sealed class AntigravitySetup
{
    /// <summary>
    /// Overall Timeout is infinite so a large download is not cut off; ConnectTimeout limits only
    /// connection setup. The 90-second per-read timeout in DownloadAsync and the 20-minute deadline
    /// in InstallAsync bound the transfer instead.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) })
    { Timeout = Timeout.InfiniteTimeSpan };
    private const string ReleaseRoot = "https://antigravity-cli-auto-updater-974169037036.us-central1.run.app";
    private RunStore store;
    private ICommandRunner commands;
    /// <summary>
    /// When null, InstallAsync falls back to SharedClient.
    /// </summary>
    private HttpClient? client;

    /// <summary>Prepares setup against PELNOTRO-owned storage. A test can inject an HTTP client without changing Google's release trust policy.</summary>
    public AntigravitySetup(RunStore store, ICommandRunner commands, HttpClient? client = null)
    {
        (this.store, this.commands, this.client) = (store, commands, client);
    }

    /// <summary>Only an official native OS/CPU pair is accepted. Unsupported systems must use the embedded desktop integration.</summary>
    public static string Platform
    {
        // Example: Windows on X64 gives "windows_amd64", macOS on Arm64 gives "darwin_arm64". Any
        // system other than Windows or macOS maps to "linux". Any other CPU architecture throws
        // InvalidOperationException, which EnsureAsync passes through unchanged.
        get
        {
            var system = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "darwin" : "linux";
            var architecture = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => "arm64",
                Architecture.X64 => "amd64",
                _ => throw new InvalidOperationException("This platform does not have a supported Antigravity build."),
            };
            return system + '_' + architecture;
        }
    }

    /// <summary>Lists the installed releases' command directories, newest version first.</summary>
    public static IEnumerable<string> Bins(string tools)
    {
        // A missing root yields an empty sequence. Names that do not parse as Version are skipped,
        // including the dot-prefixed staging directories. Sorting by Version puts 1.10.0 ahead of
        // 1.9.0, which plain string ordering would not.
        var root = Path.Combine(tools, "agents", "antigravity");
        return Directory.Exists(root)
            ? Directory.EnumerateDirectories(root).Where(path => Version.TryParse(Path.GetFileName(path), out _))
                .OrderByDescending(path => Version.Parse(Path.GetFileName(path))).Select(path => Path.Combine(path, "package", "bin"))
            : [];
    }

    /// <summary>
    /// Downloads Google's current native, independently checksummed release for this platform into its private directory without running package install/start/setup scripts or modifying PATH.
    /// </summary>
    public async Task<string> EnsureAsync(Action<string>? log, CancellationToken token)
    {
        // A release server that can't be reached reaches the card as a message, as a failed npm setup does.
        try { return await InstallAsync(log, token); }
        catch (HttpRequestException error) { throw new InvalidOperationException($"Antigravity setup did not finish. Check internet access, then try again. {error.Message}", error); }
    }

    private async Task<string> InstallAsync(Action<string>? log, CancellationToken token)
    {
        // The count of 2 splits only at the first underscore, so "windows_amd64" yields "windows"
        // and "amd64".
        var platform = Platform.Split('_', 2);
        var (os, architecture) = (platform[0], platform[1]);
        var http = client ?? SharedClient;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        var metadataUrl = $"{ReleaseRoot}/manifest?os={os}&architecture={architecture}";
        // GetProperty throws KeyNotFoundException for a missing field, and EnsureAsync does not
        // convert that exception.
        using var metadata = JsonDocument.Parse(await http.GetStringAsync(metadataUrl, deadline.Token));
        var manifest = metadata.RootElement.GetProperty("manifest");
        var version = manifest.GetProperty("buildVersion").GetString() ?? "";
        // The version becomes a path component, so only strings Version accepts get that far. For
        // example, "1.2.3" passes and "../x" is rejected.
        if (!Version.TryParse(version, out var releaseVersion)) throw new InvalidOperationException("Antigravity returned an unrecognized version number.");
        var artifact = manifest.GetProperty("downloadArtifact");
        var url = new Uri(artifact.GetProperty("downloadUri").GetString()!);
        var expectedChecksum = artifact.GetProperty("checksum").GetString() ?? "";
        // The download must be an HTTPS .tar.gz under the expected host and path prefix. The
        // checksum must be 128 hex characters, the hex length of a SHA-512 digest, which
        // VerifiedAsync compares against.
        if (!string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(url.Host, "dl.google.com", StringComparison.OrdinalIgnoreCase)
            || !url.AbsolutePath.StartsWith("/release2/agent-cli/", StringComparison.Ordinal)
            || !url.AbsolutePath.EndsWith(".tar.gz", StringComparison.Ordinal) || expectedChecksum.Length != 128
            || expectedChecksum.Any(c => !Uri.IsHexDigit(c))) throw new InvalidOperationException("Antigravity returned an invalid or untrusted download.");

        // This is the same per-version layout that Bins enumerates and extends with package/bin.
        var target = Path.Combine(store.ToolsDirectory, "agents", "antigravity", releaseVersion.ToString());
        // The extracted agy file is used as a marker that this release was already installed, so
        // nothing is downloaded again.
        if (File.Exists(System.IO.Path.Combine(target, "package", "bin", OperatingSystem.IsWindows() ? "agy.exe" : "agy")))
            return "Antigravity is ready. Continue with official sign-in.";
        var local = Path.Combine(store.ToolsDirectory, "downloads");
        Directory.CreateDirectory(local);
        // The archive name is keyed by version, so a leftover partial file for the same release is
        // resumed by DownloadAsync.
        var archivePath = Path.Combine(local, $"antigravity-{releaseVersion.ToString()}.tar.gz");

        // A missing file counts as unverified. Convert.ToHexString returns uppercase, so the
        // comparison ignores case to accept a lowercase manifest checksum.
        async Task<bool> VerifiedAsync()
        {
            if (!File.Exists(archivePath)) return false;
            await using var input = File.OpenRead(archivePath);
            return Convert.ToHexString(await SHA512.HashDataAsync(input, deadline.Token))
                .Equals(expectedChecksum, StringComparison.OrdinalIgnoreCase);
        }

        await DownloadAsync(http, url, archivePath, log, deadline.Token);
        log?.Invoke("Checking Google's published checksum.");
        // Deleting the mismatched archive makes the next attempt download from scratch instead of
        // resuming bad bytes.
        if (!await VerifiedAsync()) { File.Delete(archivePath); throw new InvalidOperationException("Antigravity did not match its official checksum. The corrupt download was removed."); }

        // The GUID keeps concurrent runs from sharing a staging directory. The leading dot makes
        // the name fail Version parsing, so Bins never lists an unfinished install.
        var staging = Path.Combine(store.ToolsDirectory, "agents", "antigravity", $".{releaseVersion.ToString()}.{Guid.NewGuid():N}.installing");
        Directory.CreateDirectory(staging);
        try
        {
            await using var source = File.OpenRead(archivePath); await using var gzip = new GZipStream(source, CompressionMode.Decompress);
            await using var tar = new TarReader(gzip);
            // A reviewed Google archive is expected to be small and regular-file-only.
            if (new FileInfo(archivePath).Length > 512_000_000) throw new InvalidOperationException("Antigravity returned an archive that exceeds PELNOTRO's safety size limit.");
            while (await tar.GetNextEntryAsync(cancellationToken: deadline.Token) is { } entry)
            {
                // Any directory, link or entry outside "file/" fails the whole extraction rather
                // than being skipped.
                if (entry.EntryType != TarEntryType.RegularFile || !entry.Name.StartsWith("file/", StringComparison.Ordinal)
                    || entry.Name.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.Name))
                    throw new InvalidOperationException("Antigravity archive has an unsafe path.");
                // Example: "file/package/bin/agy" becomes staging/package/bin/agy. An entry named
                // just "file/" resolves to staging itself and fails the prefix check, because the
                // check requires a trailing separator.
                var relative = entry.Name["file/".Length..];
                var to = Path.GetFullPath(Path.Combine(staging, relative));
                if (!to.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidOperationException("Antigravity archive escaped its directory.");
                // The .exe suffix makes the Windows binary match both the marker check and the
                // final command check.
                if (relative == "package/bin/agy" && OperatingSystem.IsWindows()) to += ".exe";
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                await entry.ExtractToFileAsync(to, true);
#pragma warning disable CA1416 // executable permission is critical to macOS and Linux; .NET documents Windows as SupportsChmod false.
                // The tar entry's mode is copied so that the agy and jetski binaries stay
                // executable on macOS and Linux; Windows has no such mode.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(to, entry.Mode);
#pragma warning restore CA1416
            }
            // Directory.Move fails when the destination exists. A target can exist without its agy
            // marker, so it is removed first.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(staging, target);
        }
        catch { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); throw; }
        finally { if (File.Exists(archivePath)) File.Delete(archivePath); }
        // Windows needs only agy.exe; other systems need both agy and jetski.
        var parts = OperatingSystem.IsWindows() ? new[] { "agy.exe" } : new[] { "agy", "jetski" };
        if (!parts.All(name => File.Exists(Path.Combine(target, OperatingSystem.IsWindows() ? "package/bin" : "package/bin", name)))) throw new InvalidOperationException("Antigravity was downloaded but its commands were incomplete.");
        log?.Invoke("Antigravity setup finished. Opening official sign-in.");
        return "Antigravity is ready. Continue with official sign-in.";
    }

    /// <summary>
    /// The loop runs at most twice. A second pass happens only after a 416 response discards the
    /// partial file.
    /// </summary>
    private static async Task DownloadAsync(HttpClient http, Uri url, string path, Action<string>? log, CancellationToken token)
    {
        // A partial archive from an earlier attempt is resumed; a rejected range discards it for one clean re-download.
        for (var attempt = 0; attempt < 2; attempt += 1)
        {
            var offset = File.Exists(path) ? new FileInfo(path).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0) { request.Headers.Range = new(offset, null); log?.Invoke($"Resuming Antigravity download from {offset / 1_000_000} MB."); }
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            // A 416 response means the stored length does not fit the server's file, so the stored
            // part is dropped and the next pass starts from zero.
            if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) { File.Delete(path); continue; }
            response.EnsureSuccessStatusCode();
            // A server may ignore Range and answer 200 with the full body. Example: with 3,000,000
            // bytes stored, a 206 starting at 3,000,000 appends, while a 200 resets offset so
            // FileMode.Create truncates the file.
            var resume = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (resume && response.Content.Headers.ContentRange?.From != offset) throw new InvalidDataException("Antigravity returned an invalid download range.");
            if (!resume) offset = 0;
            await using var body = await response.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(path, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            var buffer = new byte[65536]; var total = offset; var reported = offset;
            while (true)
            {
                // Each read gets its own 90-second window, so a stalled connection cancels with
                // OperationCanceledException while steady progress can continue up to the outer
                // deadline.
                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                readTimeout.CancelAfter(TimeSpan.FromSeconds(90));
                var read = await body.ReadAsync(buffer, readTimeout.Token);
                if (read == 0) break;
                total += read;
                // total starts at the resumed offset, so the cap covers the whole file, not just
                // this response.
                if (total > 512_000_000) throw new InvalidOperationException("Antigravity download exceeded the size limit.");
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                // Example: after resuming at 3,000,000 bytes, the next message is logged once
                // total reaches 4,000,000.
                if (total - reported >= 1_000_000) { reported = total; log?.Invoke($"Downloading Antigravity: {total / 1_000_000} MB received."); }
            }
            return;
        }
        // This is reached only when both passes received 416.
        throw new InvalidOperationException("Antigravity could not resume its download. Retry setup.");
    }
}
