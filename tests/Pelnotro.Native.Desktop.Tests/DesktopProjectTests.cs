/*
 * Runs a workflow in the licensed window over the one-commit git project from
 * DesktopRunTests.ChatOnProject, then checks the Agents World page. It also drives Prepare
 * dependencies twice, first with no dependency file and then with an empty requirements.txt. Each
 * step waits for visible text, so Desktop.WaitFor's 20 s limit bounds how long a run may take.
 */
using Avalonia.Controls;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The Agents World page after a run, and the project dependency set-up, over a temporary git project.</summary>
public class DesktopProjectTests
{
    [Fact]
    public Task Agents_World_shows_a_card_per_stage_with_its_status_and_the_reported_activity() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var (window, chat, _) = DesktopRunTests.ChatOnProject(desktop);
        // The Review stage runs without the pause, so the run completes.
        ((ListBox)Desktop.Page(window, "stageList")).SelectedIndex = 2;
        Desktop.All<CheckBox>(Desktop.Page(window, "stageEditor")).Single(box => box.Content as string == "Pause for me before this review").IsChecked = false;
        ((TextBox)Desktop.Page(window, "task")).Text = "Add a login page";
        Desktop.Click(chat, "Run workflow ↗");
        await Desktop.WaitFor(Desktop.Page(window, "statusPill"), "Completed");

        Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Agents World");
        var world = Desktop.Page(window, "world");
        // Agents World puts worldScroll into the page host, which shows the page is displayed and
        // not only built.
        Assert.Same(Desktop.Page(window, "worldScroll"), ((ContentControl)Desktop.Page(window, "pageHost")).Content);
        // A stage card is the grid holding its "Configure stage" button.
        var cards = Desktop.All<Grid>(world).Where(grid => Desktop.All<Button>(grid).Any(button => Desktop.All<TextBlock>(button).Any(text => text.Text == "Configure stage")))
            .Select(card => Desktop.All<TextBlock>(card).Select(text => text.Text).ToArray()).ToArray();
        // The first text of each card is its two-digit number, in stage order.
        Assert.Equal(["01", "02", "03"], cards.Select(card => card[0]));
        // Each card has one text of the form name · role. Texts ending in account are excluded so
        // the account line is skipped.
        Assert.Equal(["Planning · Plan", "Implementation · Implementation", "Review · Review"], cards.Select(card => card.Single(text => text!.Contains(" · ") && !text.EndsWith("account"))));
        // Every card shows Completed.
        Assert.All(cards, card => Assert.Contains("Completed", card));
        Assert.Contains(cards[0], text => text!.StartsWith("Plan for: Add a login page"));
        Assert.Contains(cards[1], text => text!.StartsWith("Recorded the task in NOTES.md"));
        // The review card's report ends with the PASS verdict line.
        Assert.Contains(cards[2], text => text!.EndsWith("PELNOTRO_REVIEW_VERDICT: PASS"));

        // Below the cards, the newest activities the agents reported.
        var activity = Desktop.All<TextBlock>(world).Select(text => text.Text).SkipWhile(text => text != "Reported activity").ToArray();
        // The activity list starts at the Reported activity heading, and it names the stage, agent
        // and account of an entry.
        Assert.Contains("Review · Codex · Default CLI account", activity);
        Assert.Contains("Finished · exit 0: bash -lc 'cat NOTES.md'", activity);
        // The last activity is the run summary, with the count of three stages.
        Assert.Equal("Completed 3 stage(s).", activity[^1]);
        window.Close();
    });

    [Fact]
    public Task Prepare_dependencies_says_when_nothing_is_declared_and_sets_up_an_empty_requirements_file() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var (window, chat, project) = DesktopRunTests.ChatOnProject(desktop);

        // The project holds only README.md: nothing to install.
        Desktop.Click(chat, "Prepare dependencies");
        var dialog = await Desktop.Dialog(window);
        await Desktop.WaitFor(dialog, "Dependency setup finished");
        // The window's notice and the dialog's log carry the same message.
        Assert.StartsWith("No requirements.txt or package.json found.", ((TextBlock)Desktop.Page(window, "notice")).Text);
        Assert.Contains("No requirements.txt or package.json found.", Desktop.All<TextBox>(dialog).Single().Text);
        Desktop.Click(dialog, "Close");

        // An empty requirements file gets a project .venv and a pip install that needs no network.
        File.WriteAllText(Path.Combine(project, "requirements.txt"), "");
        Desktop.Click(chat, "Prepare dependencies");
        dialog = await Desktop.Dialog(window);
        await Desktop.WaitFor(dialog, "Dependency setup finished");
        var log = Desktop.All<TextBox>(dialog).Single().Text!;
        // The log must open with the venv step. The pattern python3? accepts either interpreter
        // name.
        Assert.Matches(@"^Running python3? -m venv \.venv\n", log);
        Assert.Contains("\nRunning python -m pip install -r requirements.txt\n", log);
        Assert.Contains("Declared dependencies are installed locally.", log);
        // .venv/bin/python shows the virtual environment was made inside the project.
        Assert.True(File.Exists(Path.Combine(project, ".venv", "bin", "python")));
        window.Close();
    });
}
