/*
 * Drives the headless main window through the licence gate and the agent account cards, and also
 * calls LoginFlow and SignInTerminal directly. Each test makes its own Desktop, and disposing it
 * deletes the data folder. Its saved server address has nothing listening, so cloud checks fail
 * until a test types another address. Tests that touch the window run their body on the UI thread
 * through Desktop.Run, and the two terminal tests do not open a window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Pelnotro.Native.Desktop;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The gate, the agent cards' sign-in through the terminal, and the terminal script itself.</summary>
public class DesktopAccountsTests
{
    [Fact]
    public async Task Sign_in_returns_the_exit_status_the_terminal_script_wrote()
    {
        // Creating a Desktop runs its static constructor. That puts the x-terminal-emulator
        // script, which runs its command in place, first on PATH, and this test needs only that.
        using var desktop = new Desktop();
        // A status other than 0 shows the value is the command's own, carried back through the
        // terminal script, and not a default.
        Assert.Equal(3, await LoginFlow.RunAsync("sh -c 'exit 3'", CancellationToken.None));
    }

    [Fact]
    public async Task The_receipt_reaches_a_folder_whose_name_holds_a_quote_and_a_space()
    {
        using var desktop = new Desktop();
        // The folder name holds an apostrophe and spaces, so the receipt path survives the
        // generated script only if it is quoted correctly there.
        var receipt = Path.Combine(Directory.CreateTempSubdirectory("pelnotro it's ").FullName, "result");
        // The command is true, so the receipt should hold exit status 0.
        SignInTerminal.Open(LoginFlow.Script("true", receipt, false), true);
        // Polls for up to 10 s (100 tries of 100 ms). If the receipt never appears, ReadAllText
        // throws rather than the assertion failing.
        for (var tries = 0; tries < 100 && !File.Exists(receipt); tries++) await Task.Delay(100);
        Assert.Equal("0", File.ReadAllText(receipt));
    }

    /// <summary>
    /// Both cases must show only the gate: a computer with no account gets the welcome title, and a
    /// signed-in one with a rejected licence gets the locked title.
    /// </summary>
    [Theory]
    [InlineData(false, "Welcome to PELNOTRO Agents Hub")]
    [InlineData(true, "PELNOTRO is locked on this computer")]
    public Task Without_a_valid_licence_only_the_gate_shows(bool signedIn, string title) => Desktop.Run(() =>
    {
        using var desktop = new Desktop();
        // The device secret, the account file and the licence file are written together, so the
        // computer counts as signed in.
        if (signedIn)
        {
            // Signed in, but the licence this device holds is not one the production key signed.
            new SecretStore(desktop.Data, fileOnly: true).Set(PelnotroCloud.SecretKey, "device-secret");
            RunStore.WriteJson(Path.Combine(desktop.Data, "pelnotro-account.json"),
                new PelnotroAccount("http://127.0.0.1:9", Guid.NewGuid(), "a@example.com", "A", "pro", DateTimeOffset.Now));
            File.WriteAllText(Path.Combine(desktop.Data, "pelnotro-license.jwt"), "e30.e30.c2ln");
        }
        var window = desktop.Open();
        // Desktop.All also walks item sources, so the title is found whether or not it has been
        // rendered.
        Assert.Contains(title, Desktop.All<TextBlock>(window).Select(text => text.Text));
        // Only a signed-in computer has a licence to check again.
        Assert.Equal(signedIn, Desktop.All<Button>(window).Single(button => Desktop.All<TextBlock>(button).Any(text => text.Text == "Check again")).IsVisible);
        // No button captioned Run workflow exists anywhere in the tree, built or hidden, which
        // shows that the workflow pages are out of reach.
        Assert.DoesNotContain(Desktop.All<Button>(window), button => button.Content as string == "Run workflow");
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public Task Signing_in_on_the_gate_at_a_checked_address_shows_the_code_then_the_refusal_and_the_gate_stays() => Desktop.Run(async () =>
    {
        // The StandIn server runs cloud-server/server.py, and its Url is the address typed into
        // the gate.
        using var server = new StandIn("cloud-server/server.py", "0");
        var url = server.Url;
        using var desktop = new Desktop();
        var window = desktop.Open();
        // The saved address answers nothing; the typed one is the stand-in, and the check names it.
        await Desktop.WaitFor(window, "✗ http://127.0.0.1:9 is not a real PELNOTRO server.");
        // Only the server field shows the saved address, so it is found by that text and
        // overwritten.
        Desktop.All<TextBox>(window).Single(box => box.Text == "http://127.0.0.1:9").Text = url;
        Desktop.Click(window, "Check connection");
        await Desktop.WaitFor(window, "● Real PELNOTRO server at " + url + " — ready to sign in");
        // The e-mail box starts empty, so it is found by its placeholder.
        Desktop.All<TextBox>(window).Single(box => box.PlaceholderText == "you@example.com").Text = "someone@example.com";
        // The form's submit button comes after the "Sign in" tab.
        Desktop.All<Button>(window).Last(button => button.Content as string == "Sign in").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The stand-in pairs the device and takes the e-mail request, then issues no licence.
        await Desktop.WaitFor(window, "This PELNOTRO server issues no licence");
        // The pairing code is the only 34-point text, and it must be two groups of four capital
        // letters joined by a hyphen.
        Assert.Matches("^[A-Z]{4}-[A-Z]{4}$", Desktop.All<TextBlock>(window).Single(text => text.FontSize == 34).Text);
        // The checked address was saved as the server preference even though sign-in was then
        // refused.
        Assert.Equal(url, desktop.Store.ReadPreference("pelnotroServer"));
        // The gate title is still present, so a refused licence leaves the user at the gate.
        Assert.Contains("Welcome to PELNOTRO Agents Hub", Desktop.All<TextBlock>(window).Select(text => text.Text));
        window.Close();
    });

    [Fact]
    public Task Add_and_sign_in_signs_the_new_account_in_through_the_terminal_then_checks_it() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var window = desktop.Open();
        // The Codex card is the nearest Border above its 21-point title. The size tells the title
        // apart from other Codex texts on the page.
        var card = Desktop.All<TextBlock>(Desktop.Page(window, "connectionContent")).First(text => text.Text == "Codex" && text.FontSize == 21)
            .GetLogicalAncestors().OfType<Border>().First();
        // This name becomes the profile name asserted below.
        Desktop.All<TextBox>(card).First(box => box.PlaceholderText == "Account name, e.g. Work").Text = "Work";

        // Add & sign in saves the profile and runs the agent's sign-in through the terminal script
        // on PATH.
        Desktop.Click(card, "Add & sign in");

        // The stand-in codex signs the profile's own CODEX_HOME in, and its status command reads it back.
        await Desktop.WaitFor(card, "✓  Signed in");
        // Exactly one profile was saved.
        var profile = Assert.Single(desktop.Store.ReadProfiles());
        Assert.Equal(("Work", Agent.Codex), (profile.Name, profile.Agent));
        // The profile's sign-in folder is profiles/ under the data folder, named by its Id in "N"
        // format (32 hex digits with no hyphens), and auth.json must appear there.
        var home = Path.Combine(desktop.Data, "profiles", profile.Id.ToString("N"));
        Assert.True(File.Exists(Path.Combine(home, "auth.json")));

        // Removing the account asks first, then deletes the profile with its sign-in folder.
        Desktop.Click(card, "Remove account");
        // The dialog's confirm button has the same caption as the card's button, so the click is
        // scoped to the dialog.
        Desktop.Click(await Desktop.Dialog(window), "Remove account");
        await Desktop.WaitFor(card, "Removed “Work”.");
        Assert.Empty(desktop.Store.ReadProfiles());
        // The profile's sign-in folder is removed together with the profile.
        Assert.False(Directory.Exists(home));
        window.Close();
    });

    [Fact]
    public Task Verify_sends_the_test_message_and_keeps_its_result() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var window = desktop.Open();
        // The Gemini card is found by its title text, then by its nearest Border.
        var card = Desktop.All<TextBlock>(Desktop.Page(window, "connectionContent")).First(text => text.Text == "Gemini CLI")
            .GetLogicalAncestors().OfType<Border>().First();
        // Gemini has no sign-in status command, so its check offers the test message.
        Desktop.Click(card, "Recheck");
        await Desktop.WaitFor(card, "●  Installed · sign-in not verified");

        Desktop.Click(card, "Verify with a test message");
        await Desktop.WaitFor(card, "✓  Verified");
        // The check result is stored for the agent with a null profile and read back with Ok true.
        Assert.True(desktop.Store.ReadConnectionCheck(Agent.Gemini, null)?.Ok);
        window.Close();
    });

    [Fact]
    public Task The_Figma_workflow_takes_only_a_figma_link_and_gives_its_design_stages_a_workspace() => Desktop.Run(() =>
    {
        using var desktop = new Desktop();
        var window = desktop.Open();
        var page = Desktop.Page(window, "connectionContent");
        var link = Desktop.All<TextBox>(page).Single(box => box.PlaceholderText == "Paste a Figma file or frame link");
        var stages = Desktop.Field<List<Stage>>(window, "stages");
        // The copy lets the equality check below see whether the list object was changed in place.
        var before = stages.ToArray();

        link.Text = "https://example.com/design/AbC123/Home";
        Desktop.Click(page, "Use Figma design workflow");
        // A link on another host leaves the stages untouched and shows a notice instead.
        Assert.Equal(before, stages);
        Assert.Contains("Paste a valid https://www.figma.com/design/… file or frame link first.", Desktop.All<TextBlock>(page).Select(text => text.Text));

        link.Text = "https://www.figma.com/design/AbC123/Home";
        Desktop.Click(page, "Use Figma design workflow");
        // A valid link replaces the list's contents with the three design stages, and each one
        // carries the link.
        Assert.Equal(["Design brief", "Design canvas", "Design review"], stages.Select(stage => stage.Name));
        Assert.All(stages, stage => Assert.Equal(link.Text, stage.FigmaUrl));
        var workspace = Path.Combine(desktop.Store.WorktreeDirectory, "design-workspaces", "Figma-AbC123");
        // The project field now points at the workspace, and the folder was created on disk.
        Assert.Equal(workspace, ((TextBox)Desktop.Page(window, "project")).Text);
        Assert.True(Directory.Exists(workspace));
        window.Close();
        return Task.CompletedTask;
    });
}
