/*
 * Covers the Chat page's starter-workflow dialog and PELNOTRO's workflow suggestion. The stages
 * are read through the window's private field. The first test applies a built-in template, then
 * saves the current stages as a user template and deletes it again. The second test answers the
 * question card twice, once taking the plain starter and once PELNOTRO's flow. It then asks the
 * cloud server that StandIn starts, whose unpaid answer leaves the stages as they were.
 */
using Avalonia.Controls;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The starter workflows dialog and PELNOTRO's workflow suggestion on the Chat page.</summary>
public class DesktopWorkflowSuggestionTests
{
    /// <summary>The chat's stages, as the window holds them.</summary>
    static List<Stage> Stages(MainWindow window) => Desktop.Field<List<Stage>>(window, "stages");

    [Fact]
    public Task A_starter_template_replaces_the_stages_and_the_saved_one_is_listed_until_deleted() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        var window = desktop.Open();
        desktop.Licensed(window);
        // The Chat page is opened from the sidebar first, so its buttons are on screen.
        Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Chat");
        var chat = Desktop.Page(window, "chatContent");

        Desktop.Click(chat, "Choose a starter workflow ↗");
        var dialog = await Desktop.Dialog(window);
        Desktop.All<ComboBox>(dialog).First(box => box.Items.OfType<object>().Any(item => item.ToString() == "My templates")).SelectedItem = "Reviewer & security";
        Desktop.Click(dialog, "Use this workflow");
        // Assert.Equal compares the lists element by element, so the stages must equal what the
        // template's Apply returns.
        Assert.Equal(WorkflowTemplates.BuiltIn.Single(item => item.Id == "reviewer-code-review").Apply(), Stages(window));
        // Using a workflow closes the dialog, so the window owns no windows afterwards.
        Assert.Empty(window.OwnedWindows);

        Desktop.Click(chat, "Choose a starter workflow ↗");
        dialog = await Desktop.Dialog(window);
        Desktop.All<TextBox>(dialog).Single(box => box.PlaceholderText?.StartsWith("Name for your template") == true).Text = "Team review";
        Desktop.Click(dialog, "Save my current workflow as a template");
        // After saving, the dialog confirms and switches its filter to "My templates".
        await Desktop.WaitFor(dialog, "Saved. It now appears under “My templates”.");
        // The filter now shows only the user's templates: the saved one, with its Delete button.
        Assert.Equal(["Team review"], Desktop.All<TextBlock>(dialog).Where(text => text.Text == "Yours · Developer")
            .Select(text => ((Panel)text.Parent!).Children.OfType<TextBlock>().First().Text));
        // The saved template is the only user template, so its Delete button is the only one.
        Desktop.Click(dialog, "Delete");
        await Desktop.WaitFor(dialog, "Nothing here yet.");
        // The store holds no templates, so the deletion was saved and not only hidden.
        Assert.Empty(desktop.Store.ReadTemplates());
        dialog.Close();
        window.Close();
    });

    [Fact]
    public Task A_question_card_choice_gives_the_local_flow_and_Let_PELNOTRO_decide_shows_the_unpaid_answer() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        using var cloud = new StandIn("cloud-server/server.py", "0");
        var window = desktop.Open();
        desktop.Licensed(window, cloud.Url, "hostedModel");
        Desktop.Click(Desktop.Page(window, "sidebarPanel"), "Chat");
        var chat = Desktop.Page(window, "chatContent");
        // Under four words the task is too short to pick from, so PELNOTRO asks what kind of work it is.
        ((TextBox)Desktop.Page(window, "task")).Text = "Fix the login";
        var suggest = Desktop.Page(window, "suggestButton");
        // The suggest button is enabled asynchronously after the task text changes, so the test
        // polls up to about five seconds.
        for (var tries = 0; tries < 100 && !suggest.IsEnabled; tries++) await Task.Delay(50);
        Assert.True(suggest.IsVisible);

        Desktop.Click(chat, "✨ Suggest workflow");
        await Desktop.WaitFor(chat, "What kind of work is this?");
        Desktop.Click(chat, "Fix a problem");
        await Desktop.WaitFor(chat, "PELNOTRO's flow: Bug fix");
        // The recommended flow is read from the window once the "Bug fix" card is shown.
        var flow = Desktop.Field<RecommendedFlow>(window, "pelnotroFlow");
        Desktop.Click(chat, "Use starter as is");
        // "Use starter as is" applies the template's own stages, which differ from the stages
        // PELNOTRO's flow adds.
        Assert.Equal(flow.Template.Apply(), Stages(window));
        Assert.NotEqual(flow.Stages, Stages(window));

        Desktop.Click(chat, "✨ Suggest workflow");
        await Desktop.WaitFor(chat, "What kind of work is this?");
        Desktop.Click(chat, "Fix a problem");
        await Desktop.WaitFor(chat, "PELNOTRO's flow: Bug fix");
        Desktop.Click(chat, "Use PELNOTRO's flow");
        // Choosing PELNOTRO's flow applies its own stages and not the template's plain ones.
        Assert.Equal(flow.Stages, Stages(window));
        Assert.Equal("developer-bugfix", flow.Template.Id);

        // Asking the cloud needs the user's consent once; the stand-in answers as for an unpaid plan.
        Desktop.Click(chat, "✨ Suggest workflow");
        await Desktop.WaitFor(chat, "What kind of work is this?");
        Desktop.Click(chat, "Let PELNOTRO decide");
        // The consent dialog opens before the cloud is asked, and Send grants it.
        Desktop.Click(await Desktop.Dialog(window), "Send");
        await Desktop.WaitFor(chat, "PELNOTRO suggestions are not in your plan.");
        // The plan refusal changes nothing, so the stages remain PELNOTRO's flow from the round
        // before.
        Assert.Equal(flow.Stages, Stages(window));
        window.Close();
    });
}
