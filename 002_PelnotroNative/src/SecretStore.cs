/*
 * Keeps named secrets for the app, trying an OS store first and a private file last. Set
 * base64-encodes the value for the macOS Keychain (through the security tool) or the Linux
 * secret-tool, and removes any file copy once either accepts it; otherwise it writes UTF-8 bytes,
 * DPAPI-wrapped on Windows unless file-only, through a temp file and a move. Get checks the stores
 * in the same order and decodes the tools' base64. Every tool call goes through Run, whose null
 * result for any launch failure, timeout or nonzero exit sends Set and Get on to the file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Pelnotro.Native {
/// <summary>Stores provider tokens outside plain JSON. Prefers an OS secret store (Keychain,
/// Secret Service, DPAPI) and otherwise falls back to a file inside a private folder that only
/// the user can open.</summary>
public sealed class SecretStore {
    const string Service = "pelnotro-agents-hub-native";
    readonly string folder;
    /// <summary>
    /// When true, the OS tools and DPAPI are skipped and every value is a plain UTF-8 file under
    /// folder.
    /// </summary>
    readonly bool fileOnly;

    public SecretStore(string directory, bool? fileOnly = null) {
        folder = Path.Combine(directory, "secrets");
        // With no explicit choice, PELNOTRO_SECRET_STORE set to exactly "file" forces file storage.
        this.fileOnly = fileOnly ?? Environment.GetEnvironmentVariable("PELNOTRO_SECRET_STORE") == "file";
    }

    /// <summary>Where tokens are most likely taken from, in plain language.</summary>
    public string Backend {
        get {
            if (fileOnly) return "a private file in your PELNOTRO folder";
            if (OperatingSystem.IsWindows()) return "Windows (DPAPI, your user only)";
            if (OperatingSystem.IsMacOS()) return "the macOS Keychain";
            // This also covers platforms other than Windows, macOS and Linux, where SecretTool is
            // always null.
            return SecretTool is null ? "a private file in your PELNOTRO folder (no keyring found)" : "your desktop keyring (Secret Service)";
        }
    }

    /// <summary>
    /// Looked up again on each access; null off Linux or when Find returns null, which sends Get,
    /// Set and Delete to the file.
    /// </summary>
    static string? SecretTool => OperatingSystem.IsLinux() ? ProcessRunner.Find("secret-tool") : null;

    static void CheckKey(string key) {
        // Allows 1 to 80 ASCII letters, digits, '-', '.' and '_'. This keeps the key a single file
        // name under folder and free of quotes inside the security command line:
        // "pelnotro-cloud-device" passes, "a/b" or "" throws.
        if (key.Length is < 1 or > 80 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            throw new ArgumentException("Invalid secret name.");
    }

    public string? Get(string key) {
        CheckKey(key);
        if (!fileOnly) {
            if (OperatingSystem.IsMacOS()) {
                // -w prints the password alone.
                var value = Run("security", ["find-generic-password", "-s", Service, "-a", key, "-w"], null);
                // Set stored the value as base64. A value that is not base64 returns null here
                // rather than falling through to the file.
                if (value is not null) return Decode(value.Trim());
            }
            if (SecretTool is { } tool) {
                var value = Run(tool, ["lookup", "service", Service, "key", key], null);
                // Empty output counts as not found, so the lookup falls through to the file.
                if (value is not null && value.Length > 0) return Decode(value.Trim());
            }
        }
        var file = FilePath(key);
        if (!File.Exists(file)) return null;
        var bytes = File.ReadAllBytes(file);
        // Set wrapped this file with DPAPI under the same conditions. Unprotect throws
        // InvalidOperationException if Windows refuses.
        if (OperatingSystem.IsWindows() && !fileOnly) bytes = Dpapi.Unprotect(bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    public void Set(string key, string value) {
        CheckKey(key);
        if (!fileOnly) {
            // Base64 keeps quotes, spaces and newlines out of the quoted -w argument and the
            // single stdin line. For example, "ab" becomes "YWI=".
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
            if (OperatingSystem.IsMacOS()
                && Run("security", ["-i"], $"add-generic-password -U -s \"{Service}\" -a \"{key}\" -w \"{encoded}\"\n") is not null) {
                // Once an OS store holds the value, an older file copy is removed so no stale copy
                // stays on disk.
                DeleteFile(key);
                return;
            }
            if (SecretTool is { } tool && Run(tool,
                    ["store", "--label", "PELNOTRO Agents Hub · " + key, "service", Service, "key", key], encoded) is not null) {
                DeleteFile(key);
                return;
            }
        }
        Directory.CreateDirectory(folder);
        // Restricts the folder to its owner before any secret is written into it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var bytes = Encoding.UTF8.GetBytes(value);
        if (OperatingSystem.IsWindows() && !fileOnly) bytes = Dpapi.Protect(bytes);
        var target = FilePath(key);
        // Writing to a unique temp file and then moving it over the target means the target holds
        // either the old or the full new bytes. The finally block removes the temp file if the
        // move never happened.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Access = FileAccess.Write, Mode = FileMode.CreateNew };
        // The file is created readable and writable by its owner only, with no window of wider
        // permissions.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try {
            using (var stream = new FileStream(temp, options)) {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, target, overwrite: true);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public void Delete(string key) {
        CheckKey(key);
        if (!fileOnly) {
            // Results are ignored here: a missing item or a missing tool still leads on to
            // removing the file.
            if (OperatingSystem.IsMacOS()) Run("security", ["delete-generic-password", "-s", Service, "-a", key], null);
            if (SecretTool is { } tool) Run(tool, ["clear", "service", Service, "key", key], null);
        }
        DeleteFile(key);
    }

    string FilePath(string key) => Path.Combine(folder, key + ".secret");
    void DeleteFile(string key) {
        var target = FilePath(key);
        if (File.Exists(target)) File.Delete(target);
    }
    /// <summary>
    /// Returns null instead of throwing on text that is not valid base64.
    /// </summary>
    static string? Decode(string text) {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
        catch (FormatException) { return null; }
    }

    static string? Run(string executable, string[] arguments, string? input) {
        try {
            var info = new ProcessStartInfo(executable) {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            if (process is null) return null;
            if (input is not null) process.StandardInput.Write(input);
            // Closing stdin signals end of input, so a tool reading its command does not wait
            // forever.
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            // Both pipes are drained in the background before waiting, so a tool that fills a pipe
            // cannot stall until the timeout.
            process.StandardError.ReadToEndAsync();
            // Waits at most 8 seconds. On timeout the process tree is killed and null is returned,
            // just as for a failure.
            if (!process.WaitForExit(8000)) {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return null;
            }
            return process.ExitCode == 0 ? output.Result : null;
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) {
            return null;
        }
    }

    /// <summary>Windows DPAPI through crypt32.dll — tokens are bound to the Windows user, nothing to
    /// install, no extra dependency.</summary>
    static class Dpapi {
        [StructLayout(LayoutKind.Sequential)]
        struct Blob { public int Size; public IntPtr Data; }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

        [DllImport("kernel32.dll")]
        static extern IntPtr LocalFree(IntPtr memory);

        public static byte[] Protect(byte[] data) => Transform(data, protect: true);
        public static byte[] Unprotect(byte[] data) => Transform(data, protect: false);

        static byte[] Transform(byte[] data, bool protect) {
            // Pinning keeps the address handed to crypt32 valid while the native call runs.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try {
                var input = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
                var output = new Blob();
                // Forbids any prompt, so the call either succeeds silently or fails.
                const int CRYPTPROTECT_UI_FORBIDDEN = 1;
                var ok = protect
                    ? CryptProtectData(ref input, "PELNOTRO Agents Hub", 0, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                    : CryptUnprotectData(ref input, 0, 0, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, ref output);
                if (!ok) throw new InvalidOperationException("Windows could not " + (protect ? "protect" : "read") + " the saved secret.");
                try {
                    var result = new byte[output.Size];
                    Marshal.Copy(output.Data, result, 0, output.Size);
                    return result;
                } finally {
                    // crypt32 allocates the output buffer, so it is freed with LocalFree after the
                    // bytes are copied out.
                    LocalFree(output.Data);
                }
            } finally {
                pin.Free();
            }
        }
    }
}
}
