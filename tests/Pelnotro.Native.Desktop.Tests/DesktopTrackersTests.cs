using Avalonia.Controls;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The tracker form, its connection rows and the item picker, against the tracker stand-in.</summary>
public class DesktopTrackersTests
{
    [Fact]
    public Task A_tracker_connected_in_the_form_is_tested_then_gives_the_chat_its_task() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var (server, url) = Desktop.StandIn("tracker-server/server.py");
        try
        {
            var window = desktop.Open();
            desktop.Licensed(window);
            var page = Desktop.Page(window, "workflowContent");
            Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "GitHub")).SelectedIndex = 2;
            Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "API token")).SelectedIndex = 1;
            Desktop.All<TextBox>(page).First(box => box.PlaceholderText == "https://github.com").Text = url;
            Desktop.All<TextBox>(page).First(box => box.PasswordChar == '•').Text = "standin-token-0001";

            Desktop.Click(page, "Connect tracker");
            await Desktop.WaitFor(page, "Connected GitHub as dev.");
            Desktop.Click(page, "Test");
            await Desktop.WaitFor(page, "Working · signed in as dev");

            // With no search text the picker lists the open items assigned to this account.
            Desktop.Click(Desktop.Page(window, "chatContent"), "From tracker");
            for (var tries = 0; tries < 100 && window.OwnedWindows.Count == 0; tries++) await Task.Delay(50);
            var dialog = window.OwnedWindows.Single();
            var results = Desktop.All<ListBox>(dialog).Single();
            for (var tries = 0; tries < 100 && results.ItemCount == 0; tries++) await Task.Delay(50);
            results.SelectedIndex = 0;
            await Desktop.WaitFor(dialog, "Tracker text is shown to agents");
            Desktop.Click(dialog, "Use as task");
            var task = (TextBox)Desktop.Page(window, "task");
            for (var tries = 0; tries < 100 && string.IsNullOrEmpty(task.Text); tries++) await Task.Delay(50);

            Assert.EndsWith("Tracker item: acme/app#1 (" + url + "/acme/app/issues/1)", task.Text);
            Assert.Equal("acme/app#1", desktop.Store.ReadSessions().Single().Tracker?.Key);
            window.Close();
        }
        finally
        {
            server.Kill();
            server.WaitForExit();
        }
    });
}
