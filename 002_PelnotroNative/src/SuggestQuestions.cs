using System.Text.RegularExpressions;

namespace Pelnotro.Native;

/// A closed-choice question the suggester asks instead of guessing between two
/// workflows. Offered only when the task is ambiguous between choices that each
/// lead somewhere different.
public sealed record SuggestChoice(string Label, string WorkflowId);
public sealed record SuggestQuestion(string Prompt, SuggestChoice[] Choices);

public static class SuggestQuestions
{
    private static readonly Regex Figma = new("figma|فيجما|فيغما", RegexOptions.IgnoreCase);
    /// <summary>
    /// Bare "design" alone does not match; it needs a UI noun within 40 characters in the same
    /// sentence, so "design the API schema" asks nothing.
    /// </summary>
    private static readonly Regex UiWork = new(@"\b(ui|ux|user interface|look and feel|layout|styling|css)\b|\b(re)?design(s|ing)?\b[^.\n]{0,40}\b(page|screen|ui|ux|interface|dashboard|button|form|component|website|app)\b|واجه[ةه]|شاش[ةه]|الشكل", RegexOptions.IgnoreCase);
    private static readonly Regex Url = new("https?://", RegexOptions.IgnoreCase);

    /// Null when the task is unambiguous or the question is not worth asking.
    /// When in doubt it returns null and the UI offers no choices.
    public static SuggestQuestion? For(string task, bool hasTracker)
    {
        var text = task.Trim();

        // Naming Figma already picks the design path, so the code-or-Figma question is skipped.
        if (UiWork.IsMatch(text) && !Figma.IsMatch(text))
            return new SuggestQuestion(
                "Should PELNOTRO change the code, or design in Figma?",
                [new SuggestChoice("Change the code", "uiux-implement-design"), new SuggestChoice("Design in Figma", "uiux-figma-design")]);

        // Short requests under four words without a tracker or link carry too little to choose a
        // workflow; a URL is treated as enough context.
        var words = text.Split([' ', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Length;
        if (!hasTracker && words < 4 && !Url.IsMatch(text))
            return new SuggestQuestion(
                "What kind of work is this?",
                [new SuggestChoice("New feature", "developer-feature"), new SuggestChoice("Fix a problem", "developer-bugfix"),
                 new SuggestChoice("Clean up code", "developer-refactor"), new SuggestChoice("Tests", "qa-automation"),
                 new SuggestChoice("Review only", "reviewer-code-review"), new SuggestChoice("Explain or investigate", "research-spike")]);

        return null;
    }
}
