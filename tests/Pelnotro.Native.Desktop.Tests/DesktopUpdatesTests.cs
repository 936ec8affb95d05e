/*
 * Points the Updates tab at a feed that make_feed.py builds in the data directory and serves. The
 * test checks for a newer version, downloads it and compares the saved installer byte for byte
 * with the feed's copy.
 */
using Avalonia.Controls;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The Updates tab against the stand-in update feed.</summary>
public class DesktopUpdatesTests
{
    [Fact]
    public Task The_updates_tab_finds_the_newer_version_and_downloads_it_verified() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        // The feed lives under the data directory, so it is removed along with the Desktop.
        var feed = Path.Combine(desktop.Data, "feed");
        using var server = new StandIn("update-feed/make_feed.py", feed, "--serve", "0");
        var url = server.Url;
        string? saved = null;
        try
        {
            var window = desktop.Open();
            desktop.Licensed(window);
            var box = (TextBox)Desktop.Page(window, "updateFeedBox");
            // The text box's parent is the tab, which is searched for the buttons and messages.
            var tab = (Control)box.Parent!;
            box.Text = url;
            Desktop.Click(tab, "Check for updates");
            await Desktop.WaitFor(tab, "Version 1.1.0 is available");
            Assert.Equal(url, desktop.Store.ReadUpdateFeed());

            Desktop.Click(tab, "Download & verify");
            var done = await Desktop.WaitFor(tab, "Downloaded and verified (SHA-256 matches): ");
            // The saved path is the text after the first ": " and up to the first line break.
            saved = done.Split(": ", 2)[1].Split('\n')[0];
            Assert.Equal("pelnotro-agents-hub-native-1.1.0-linux-x64.deb", Path.GetFileName(saved));
            Assert.Equal(File.ReadAllBytes(Path.Combine(feed, Path.GetFileName(saved))), File.ReadAllBytes(saved));
            window.Close();
        }
        finally
        {
            // Without a Downloads folder the installer lands in the data directory, which goes with the test.
            if (saved != null && !saved.StartsWith(desktop.Data)) File.Delete(saved);
        }
    });
}
