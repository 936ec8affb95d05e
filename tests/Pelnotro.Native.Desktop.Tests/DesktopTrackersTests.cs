/*
 * Connects issue trackers in the Workflows page's form against the tracker server that StandIn
 * starts, then uses that connection from the Chat page. The form's fields have no names to reach
 * them by, so each control is found by an item it lists, its placeholder or its password
 * character. Buttons are clicked by their label through Desktop.Click. Results that arrive
 * asynchronously are awaited with Desktop.WaitFor or with short polling loops, each capped at a
 * fixed number of tries. Every test starts its own server and Desktop, and both are disposed when
 * the test ends.
 */
using System.Net.Http.Headers;
using System.Text.Json;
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
        using var server = new StandIn("tracker-server/server.py", "0");
        var url = server.Url;
        var window = desktop.Open();
        desktop.Licensed(window);
        var page = Desktop.Page(window, "workflowContent");
        // The tracker-kind box is the one that lists GitHub. From the indexes the second test uses
        // (0 Jira, 1 Trello, 3 GitLab) and the message awaited below, index 2 is GitHub.
        Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "GitHub")).SelectedIndex = 2;
        // This picks the second entry of the authentication box, the one that lists "API token";
        // the other tests choose the same entry.
        Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "API token")).SelectedIndex = 1;
        Desktop.All<TextBox>(page).First(box => box.PlaceholderText == "https://github.com").Text = url;
        // The token field is the one masked with '•'; the last test sends the same token as a
        // bearer header to read the server directly.
        Desktop.All<TextBox>(page).First(box => box.PasswordChar == '•').Text = "standin-token-0001";

        Desktop.Click(page, "Connect tracker");
        // The awaited message carries the account name that the server reports for the token.
        await Desktop.WaitFor(page, "Connected GitHub as dev.");
        Desktop.Click(page, "Test");
        await Desktop.WaitFor(page, "Working · signed in as dev");

        // With no search text the picker lists the open items assigned to this account.
        Desktop.Click(Desktop.Page(window, "chatContent"), "From tracker");
        var dialog = await Desktop.Dialog(window);
        var results = Desktop.All<ListBox>(dialog).Single();
        // Results load asynchronously, so the test polls up to 100 times at 50 ms, about five
        // seconds, before selecting the first item.
        for (var tries = 0; tries < 100 && results.ItemCount == 0; tries++) await Task.Delay(50);
        results.SelectedIndex = 0;
        // Selecting an item loads its preview, and "Use as task" is clicked only once the preview
        // text has appeared.
        await Desktop.WaitFor(dialog, "Tracker text is shown to agents");
        Desktop.Click(dialog, "Use as task");
        var task = (TextBox)Desktop.Page(window, "task");
        // The task box is filled asynchronously after the dialog closes, so the test polls until
        // it is no longer empty.
        for (var tries = 0; tries < 100 && string.IsNullOrEmpty(task.Text); tries++) await Task.Delay(50);

        // The task ends with the item's key and a link built on the server's base URL.
        Assert.EndsWith("Tracker item: acme/app#1 (" + url + "/acme/app/issues/1)", task.Text);
        // Only one chat exists, and it must have been saved with the tracker item's key.
        Assert.Equal("acme/app#1", desktop.Store.ReadSessions().Single().Tracker?.Key);
        window.Close();
    });

    [Fact]
    public Task Jira_Trello_and_GitLab_connect_with_a_token_and_each_tests_as_the_signed_in_account() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        using var server = new StandIn("tracker-server/server.py", "0");
        var url = server.Url;
        // The previous value is kept so the finally block can restore it for later tests.
        var trelloApi = Environment.GetEnvironmentVariable("PELNOTRO_TRELLO_API_URL");
        Environment.SetEnvironmentVariable("PELNOTRO_TRELLO_API_URL", url);
        try
        {
            var window = desktop.Open();
            desktop.Licensed(window);
            var page = Desktop.Page(window, "workflowContent");
            var kind = Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "GitHub"));
            Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "API token")).SelectedIndex = 1;
            var site = Desktop.All<TextBox>(page).First(box => box.PlaceholderText == "https://acme.atlassian.net");
            var mail = Desktop.All<TextBox>(page).First(box => box.PlaceholderText == "Atlassian account e-mail (Jira Cloud)");
            var key = Desktop.All<TextBox>(page).First(box => box.PlaceholderText == "Trello Power-Up API key");
            var token = Desktop.All<TextBox>(page).First(box => box.PasswordChar == '•');

            // Jira Cloud signs in with the account e-mail; Trello has no address and reaches the stand-in through the variable.
            foreach (var (index, label, address, email, apiKey) in new[] { (0, "Jira", url, "dev@example.test", ""), (1, "Trello", "", "", "standin-trello-key-0001"), (3, "GitLab", url, "", "") })
            {
                kind.SelectedIndex = index;
                (site.Text, mail.Text, key.Text, token.Text) = (address, email, apiKey, "standin-token-0001");
                Desktop.Click(page, "Connect tracker");
                // Jira reports the e-mail it signed in with; the other two report "dev".
                await Desktop.WaitFor(page, "Connected " + label + " as " + (index == 0 ? "dev@example.test." : "dev."));
            }

            var rows = Desktop.Page(window, "trackerList");
            // The Test buttons are collected into an array before any of them is clicked, so the
            // set of buttons stays fixed while the rows update.
            foreach (var test in Desktop.All<Button>(rows).Where(button => button.Content as string == "Test").ToArray())
                test.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            string[] results = [];
            // The first check runs at once. The delay sits in the loop's step, giving up to 200
            // tries at 100 ms, about 20 seconds, until three "Working" lines appear.
            for (var tries = 0; tries < 200 && results.Length < 3; tries++, await Task.Delay(100))
                results = Desktop.All<TextBlock>(rows).Select(text => text.Text ?? "").Where(text => text.StartsWith("Working")).ToArray();
            // The results follow the rows' order, Jira first, so Jira's e-mail comes before the
            // two "dev" accounts.
            Assert.Equal(["Working · signed in as dev@example.test", "Working · signed in as dev", "Working · signed in as dev"], results);
            window.Close();
        }
        finally
        {
            // The variable is restored even when an assert above throws.
            Environment.SetEnvironmentVariable("PELNOTRO_TRELLO_API_URL", trelloApi);
        }
    });

    [Fact]
    public Task Post_update_comments_on_and_moves_the_item_found_by_search() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        using var server = new StandIn("tracker-server/server.py", "0");
        var url = server.Url;
        var window = desktop.Open();
        desktop.Licensed(window);
        // Jira Data Center: a personal access token and no e-mail.
        var page = Desktop.Page(window, "workflowContent");
        // The kind box is left at its default, which the awaited message shows is Jira. The e-mail
        // stays empty, as the comment above describes.
        Desktop.All<ComboBox>(page).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "API token")).SelectedIndex = 1;
        Desktop.All<TextBox>(page).First(box => box.PlaceholderText == "https://acme.atlassian.net").Text = url;
        Desktop.All<TextBox>(page).First(box => box.PasswordChar == '•').Text = "standin-token-0001";
        Desktop.Click(page, "Connect tracker");
        await Desktop.WaitFor(page, "Connected Jira as dev@example.test.");

        // DEMO-2 is assigned to no one, so only a search finds it.
        var chat = Desktop.Page(window, "chatContent");
        Desktop.Click(chat, "From tracker");
        var picker = await Desktop.Dialog(window);
        // The search box is found by its placeholder prefix, and "csv" is the search text.
        Desktop.All<TextBox>(picker).First(box => box.PlaceholderText?.StartsWith("Search text") == true).Text = "csv";
        Desktop.Click(picker, "Search");
        var results = Desktop.All<ListBox>(picker).Single();
        // The loop waits until some result starts with "DEMO-2", polling up to 100 times at 50 ms.
        for (var tries = 0; tries < 100 && results.Items.OfType<object>().All(item => item.ToString()?.StartsWith("DEMO-2") != true); tries++) await Task.Delay(50);
        results.SelectedIndex = 0;
        await Desktop.WaitFor(picker, "Tracker text is shown to agents");
        Desktop.Click(picker, "Use as task");
        // The chat shows the linked item's key and title once the task is taken.
        await Desktop.WaitFor(chat, "Linked: DEMO-2 · Export report as CSV");

        Desktop.Click(chat, "Post update…");
        var dialog = await Desktop.Dialog(window);
        Assert.Equal("Update DEMO-2", dialog.Title);
        var moves = Desktop.All<ComboBox>(dialog).Single();
        // The transition choices load asynchronously, so the test waits for at least two before
        // picking "Done".
        for (var tries = 0; tries < 100 && moves.ItemCount < 2; tries++) await Task.Delay(50);
        moves.SelectedItem = moves.Items.OfType<object>().Single(move => move.ToString() == "Done");
        // The comment box is the only multi-line TextBox in the dialog.
        Desktop.All<TextBox>(dialog).Single(box => box.AcceptsReturn).Text = "Exported as CSV.";
        Desktop.Click(dialog, "Post to DEMO-2");
        await Desktop.WaitFor(window, "Updated DEMO-2.");

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "standin-token-0001");
        // The issue is read straight from the server with the same bearer token, so the check sees
        // server state rather than what the window shows.
        var issue = JsonDocument.Parse(await http.GetStringAsync(url + "/rest/api/2/issue/DEMO-2")).RootElement.GetProperty("fields");
        Assert.Equal("Done", issue.GetProperty("status").GetProperty("name").GetString());
        // Exactly one comment must exist, holding the posted text.
        Assert.Equal(["Exported as CSV."], issue.GetProperty("comment").GetProperty("comments").EnumerateArray().Select(comment => comment.GetProperty("body").GetString()));
        window.Close();
    });
}
