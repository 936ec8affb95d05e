/*
 * Lists the browsers found on this machine and launches one of them on a checked URL. Detect
 * always puts the system-default entry first, then probes each row of Known in a way that depends
 * on the OS: fixed install paths on Windows, app bundles on macOS, and a command lookup elsewhere.
 * Open calls Detect again and picks an entry by id, so the only executables it runs are ones
 * Detect found; an unknown id falls back to the system default.
 */
using System.Diagnostics;

namespace Pelnotro.Native;

// Lets the builder open the admin page in their own browser. Launching runs a
// real executable, so this is not an ordinary API call: only https pages and
// plain-http loopback pages can be opened. The pinned browser list never executes
// a path supplied by the page, and "System default" is always an option.
public sealed record InstalledBrowser(string Id, string Name, string Executable, string[] Prefix);

public static class BrowserLauncher
{
    public const string DefaultId = "default";

    /// <summary>
    /// Each row holds the id, the display name, the command names tried in order on other systems,
    /// the Windows paths relative to an install root, and the macOS app bundle name.
    /// </summary>
    private static readonly (string Id, string Name, string[] Commands, string[] Windows, string Mac)[] Known =
    [
        ("chrome", "Google Chrome", ["google-chrome", "google-chrome-stable"],
            ["Google\\Chrome\\Application\\chrome.exe"], "Google Chrome"),
        ("firefox", "Firefox", ["firefox", "firefox-esr"],
            ["Mozilla Firefox\\firefox.exe"], "Firefox"),
        ("edge", "Microsoft Edge", ["microsoft-edge", "microsoft-edge-stable"],
            ["Microsoft\\Edge\\Application\\msedge.exe"], "Microsoft Edge"),
        ("brave", "Brave", ["brave-browser", "brave"],
            ["BraveSoftware\\Brave-Browser\\Application\\brave.exe"], "Brave Browser"),
        ("chromium", "Chromium", ["chromium", "chromium-browser"],
            ["Chromium\\Application\\chrome.exe"], "Chromium"),
        ("vivaldi", "Vivaldi", ["vivaldi", "vivaldi-stable"],
            ["Vivaldi\\Application\\vivaldi.exe"], "Vivaldi"),
        ("opera", "Opera", ["opera"], ["Opera\\opera.exe"], "Opera"),
    ];

    public static InstalledBrowser[] Detect()
    {
        var found = new List<InstalledBrowser> { new(DefaultId, "System default browser", "", []) };
        foreach (var (id, name, commands, windows, mac) in Known)
        {
            if (OperatingSystem.IsWindows())
            {
                var roots = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                };
                // Roots that resolve to an empty string are skipped, and the first file that
                // exists wins. Roots are tried in the order Program Files, Program Files (x86),
                // local app data, and each Windows path is tried within each root.
                var path = roots.Where(root => root.Length > 0)
                    .SelectMany(root => windows.Select(path => Path.Combine(root, path)))
                    .FirstOrDefault(File.Exists);
                if (path is not null) found.Add(new InstalledBrowser(id, name, path, []));
            }
            else if (OperatingSystem.IsMacOS())
            {
                var folders = new[]
                {
                    "/Applications",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"),
                };
                // On macOS the bundle is started through /usr/bin/open with the arguments -a and
                // the bundle name, so Prefix carries those arguments instead of a direct
                // executable path.
                if (folders.Any(folder => Directory.Exists(Path.Combine(folder, mac + ".app"))))
                    found.Add(new InstalledBrowser(id, name, "/usr/bin/open", ["-a", mac]));
            }
            else
            {
                // The first command name that Find resolves is used; for example, google-chrome is
                // tried before google-chrome-stable.
                var path = commands.Select(command => ProcessRunner.Find(command, null)).FirstOrDefault(path => path is not null);
                if (path is not null) found.Add(new InstalledBrowser(id, name, path, []));
            }
        }
        return [.. found];
    }

    public static bool Openable(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.UserInfo.Length == 0
            && (uri.Scheme == Uri.UriSchemeHttps
                || uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host == "localhost"));

    public static void Open(string url, string browserId)
    {
        if (!Openable(url)) throw new ArgumentException("PELNOTRO only opens https pages.");
        var target = Detect().FirstOrDefault(item => item.Id == browserId);
        // On Windows the default entry hands the URL itself to the shell. On other systems it runs
        // open or xdg-open with the URL as an argument. If xdg-open is not found, its bare name is
        // left for Process.Start to resolve.
        var start = target is null || target.Id == DefaultId
            ? OperatingSystem.IsWindows()
                ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open"
                    : ProcessRunner.Find("xdg-open", null) ?? "xdg-open")
                    { UseShellExecute = false }
            : new ProcessStartInfo(target.Executable) { UseShellExecute = false };
        if (target is null || target.Id == DefaultId)
        {
            if (!OperatingSystem.IsWindows()) start.ArgumentList.Add(url);
        }
        else
        {
            foreach (var argument in target.Prefix) start.ArgumentList.Add(argument);
            start.ArgumentList.Add(url);
        }
        // The process handle is released at once and nothing waits for the browser. A
        // Win32Exception, such as a missing executable, is rethrown as a readable
        // InvalidOperationException.
        try { using var process = Process.Start(start); }
        catch (System.ComponentModel.Win32Exception ex)
        { throw new InvalidOperationException($"Could not open the browser: {ex.Message}. Copy the link instead."); }
    }
}
