using System.Diagnostics;

namespace Pelnotro.Native.Desktop;

/// <summary>
/// Opens a script (POSIX sh, or PowerShell on Windows) in a terminal window of this desktop, so an
/// official CLI can run its own interactive sign-in. The call returns once the window has started;
/// callers that need the outcome read it from a file the script writes.
/// </summary>
internal static class SignInTerminal
{
    /// <summary>Terminal programs tried on Linux, in order, each with the flag before the command.</summary>
    private static readonly (string Program, string Flag)[] LinuxTerminals =
        [("x-terminal-emulator", "-e"), ("gnome-terminal", "--"), ("konsole", "-e"), ("xfce4-terminal", "-x"), ("xterm", "-e")];

    /// <summary>
    /// With closeWhenDone the window closes as soon as the script ends; otherwise it stays open
    /// until the user closes it, so the last output stays readable.
    /// </summary>
    public static void Open(string script, bool closeWhenDone = false)
    {
        // The script goes into a private folder that the script removes when it starts, so no
        // command line has to carry it through a second layer of quoting.
        var folder = Directory.CreateTempSubdirectory("pelnotro-terminal-");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(folder.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        ProcessStartInfo start;
        if (OperatingSystem.IsWindows())
        {
            var file = Path.Combine(folder.FullName, "sign-in.ps1");
            File.WriteAllText(file, "Remove-Item -LiteralPath (Split-Path -Parent $PSCommandPath) -Recurse -Force -ErrorAction SilentlyContinue\r\n" + script + "\r\n");
            // A console program started from this windowed one gets a console window of its own.
            start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false };
            foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass" }) start.ArgumentList.Add(argument);
            if (!closeWhenDone) start.ArgumentList.Add("-NoExit");
            start.ArgumentList.Add("-File");
            start.ArgumentList.Add(file);
        }
        else
        {
            var file = Path.Combine(folder.FullName, OperatingSystem.IsMacOS() ? "sign-in.command" : "sign-in.sh");
            File.WriteAllText(file, "#!/bin/sh\nrm -rf -- \"$(dirname -- \"$0\")\"\n" + script + "\n" +
                (closeWhenDone ? "" : "printf '\\nPress Enter to close this window.\\n'; read -r pelnotro_done\n"));
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            if (OperatingSystem.IsMacOS())
            {
                start = new ProcessStartInfo("open") { UseShellExecute = false };
                foreach (var argument in new[] { "-a", "Terminal", file }) start.ArgumentList.Add(argument);
            }
            else
            {
                // Terminal programs are found the way agent CLIs are, so one installed under the
                // user's own bin folders counts too.
                var (program, flag) = LinuxTerminals.Select(item => (Path: ProcessRunner.Find(item.Program), item.Flag)).FirstOrDefault(item => item.Path is not null);
                if (program is null)
                {
                    folder.Delete(true);
                    throw new InvalidOperationException("No terminal window program was found (x-terminal-emulator, gnome-terminal, konsole, xfce4-terminal or xterm). Install one, or copy the sign-in command and run it in a terminal.");
                }
                start = new ProcessStartInfo(program) { UseShellExecute = false };
                foreach (var argument in new[] { flag, "sh", file }) start.ArgumentList.Add(argument);
            }
        }
        // The window is left running on its own; only the start is awaited.
        using var process = Process.Start(start);
    }
}
