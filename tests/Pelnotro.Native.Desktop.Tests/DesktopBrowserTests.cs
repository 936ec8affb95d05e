/*
 * Covers two browser paths in the licensed window. The first grants a browser-tool permission from
 * an agent request, sees it listed under Connections, and revokes it. The second opens a token
 * page with a browser chosen in a picker. The first test calls the window's private
 * RequestAgentInputAsync by reflection. The second puts a firefox script first on PATH before the
 * window is built, because browsers are found then, and restores PATH afterwards.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>Saved browser-tool permissions and the browser that opens web links.</summary>
public class DesktopBrowserTests
{
    [Fact]
    public Task A_browser_tool_allowed_in_this_chat_is_listed_under_connections_and_revoke_removes_it() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var window = desktop.Open();
        // Licensing lets the window build the pages beyond the gate, Connections included.
        desktop.Licensed(window);
        var project = Directory.CreateDirectory(Path.Combine(desktop.Data, "project")).FullName;
        ((TextBox)Desktop.Page(window, "project")).Text = project;
        Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Connections");
        var connections = Desktop.Page(window, "connectionContent");
        var tabs = Desktop.All<TabControl>(connections).Single();
        // The permissions list sits on its own tab, which is selected by its header text.
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(tab => tab.Header as string == "Figma and permissions");
        // Starting from an empty list shows that the later entry comes from this test.
        await Desktop.WaitFor(connections, "No browser permissions are remembered.");

        // The codex stand-in asks only for file-change approvals, so the browser-tool confirmation is
        // handed to the window's handler as ProcessRunner passes it during an interactive Codex run.
        var chat = desktop.Store.ReadSelectedSession();
        // The request comes from the pelnotro_browser server and names the tool browser_navigate,
        // and that tool name is what the saved grant lists.
        var parameters = JsonDocument.Parse("""{"serverName":"pelnotro_browser","mode":"form","message":"Allow the pelnotro_browser MCP server to run tool \"browser_navigate\"?","requestedSchema":{"type":"object","properties":{}}}""").RootElement;
        // Invoke returns the pending Task without awaiting it, so the dialog can be clicked while
        // the request waits.
        var reply = (Task<object>)typeof(MainWindow).GetMethod("RequestAgentInputAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(window, [new AgentRequest("mcpServer/elicitation/request", parameters, chat, project), CancellationToken.None])!;
        Desktop.Click(await Desktop.Dialog(window), "Allow in this chat");
        // Allowing answers the request with action accept.
        Assert.Equal("accept", JsonSerializer.SerializeToElement(await reply).GetProperty("action").GetString());

        // The grant is listed under the chat's title, read here from the stored session.
        var title = desktop.Store.ReadSessions().Single(session => session.Id == chat).Title;
        await Desktop.WaitFor(connections, "browser_navigate · Chat: " + title);
        // The grant's second line shows the project path and the default account.
        Assert.Contains(Desktop.All<TextBlock>(connections), text => text.Text == project + " · Default CLI account");

        Desktop.Click(connections, "Revoke");
        await Desktop.WaitFor(connections, "No browser permissions are remembered.");
        // Revoking removes the grant from the store, not only from the list.
        Assert.Empty(desktop.Store.ReadApprovalGrants());
        window.Close();
    });

    [Fact]
    public Task A_picked_browser_opens_the_token_page_with_its_own_command() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        // A "firefox" first on PATH records the arguments it is started with.
        var bin = Directory.CreateDirectory(Path.Combine(desktop.Data, "browser-bin")).FullName;
        var record = Path.Combine(bin, "opened.txt");
        // The script writes its arguments to a .part file and then renames it, so the polling loop
        // never reads a half-written record.
        File.WriteAllText(Path.Combine(bin, "firefox"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{record}.part' && mv '{record}.part' '{record}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "firefox"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending makes this firefox win over any installed one. PATH belongs to the whole
        // process, so the finally block puts it back.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            // The browsers are found as the window is built.
            var window = desktop.Open();
            desktop.Licensed(window);
            Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Workflows");
            var page = Desktop.Page(window, "workflowContent");
            // The browser picker is the only ComboBox that offers the system default item.
            var picker = Desktop.All<ComboBox>(page).Single(box => box.Items.OfType<object>().Any(item => item.ToString() == "System default browser"));
            // Items are matched by their ToString text.
            picker.SelectedItem = picker.Items.OfType<object>().Single(item => item.ToString() == "Firefox");

            // Jira, the form's first kind, with no site: the Atlassian account's token page.
            Desktop.Click(page, "Open token page");
            // Polls for up to 5 s (100 tries of 50 ms) for the renamed record.
            for (var tries = 0; tries < 100 && !File.Exists(record); tries++) await Task.Delay(50);
            // The record must hold exactly one argument, the Atlassian token page, followed by the
            // newline that printf adds.
            Assert.Equal("https://id.atlassian.com/manage-profile/security/api-tokens\n", File.ReadAllText(record));
            window.Close();
        }
        finally
        {
            // Runs even when an assertion fails, so later tests see the original PATH.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    });
}
