/*
 * Stops Linux processes whose environment carries a given run tag by scanning /proc, killing each
 * match together with its process tree. On other systems, or with a tag shorter than eight
 * characters, nothing is stopped.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Pelnotro.Native;

/// <summary>Cleans processes that were launched for one workflow run.</summary>
public static class ProcessCleanup
{
    public const string Variable = "PELNOTRO_RUN_TAG";

    /// <summary>Stops processes launched with the exact run tag.</summary>
    public static int StopTagged(string tag)
    {
        if (!OperatingSystem.IsLinux() || tag.Length < 8) return 0;
        var expected = Variable + "=" + tag;
        var stopped = 0;
        foreach (var entry in Directory.EnumerateDirectories("/proc"))
        {
            // Only numeric /proc entries are processes, and the current process is skipped.
            if (!int.TryParse(Path.GetFileName(entry), out var pid) ||
                pid == Environment.ProcessId) continue;
            // Processes that exit or deny access during the scan are skipped silently.
            try
            {
                var environment = File.ReadAllBytes(Path.Combine(entry, "environ"));
                var entries = Encoding.UTF8.GetString(environment).Split('\0');
                // The environ file holds NUL-separated NAME=value pairs, so only an exact ordinal
                // match of the whole pair counts.
                if (!entries.Contains(expected, StringComparer.Ordinal)) continue;
                using var process = Process.GetProcessById(pid);
                process.Kill(entireProcessTree: true);
                stopped++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException or Win32Exception) { }
        }
        return stopped;
    }
}
