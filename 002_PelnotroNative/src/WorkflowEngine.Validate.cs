/*
 * Checks workflow settings and throws ArgumentException at the first problem found, with a message
 * the user can act on. The order is: project folder, a non-empty stage list, then each stage in
 * turn for its verification command, reasoning effort, Figma link and browser testing.
 */
namespace Pelnotro.Native;

public sealed partial class WorkflowEngine
{
    /// <summary>
    /// Throws <see cref="ArgumentException"/> with a user-facing message when the settings cannot
    /// run, so callers check before anything is saved.
    /// </summary>
    public static void ValidateSettings(WorkflowSettings settings)
    {
        // A null or blank path fails before Directory.Exists is reached, because the ||
        // short-circuits.
        if (string.IsNullOrWhiteSpace(settings.Project) || !Directory.Exists(settings.Project))
            throw new ArgumentException("Choose an existing project folder.");
        if (settings.Stages.Length == 0)
            throw new ArgumentException("Add at least one stage to the workflow.");
        foreach (var stage in settings.Stages)
        {
            // An empty value means none was chosen and passes; any other value must be a key of
            // Verification.Commands.
            if (stage.Verification.Length > 0 && !Verification.Commands.ContainsKey(stage.Verification))
                throw new ArgumentException($"Choose a listed verification command for {stage.Name}.");
            if (stage.Effort.Length > 0 && !EffortSelection.Valid(stage.Effort))
                throw new ArgumentException($"Choose a listed reasoning effort for {stage.Name}.");
            if (stage.FigmaUrl.Length > 0 && !FigmaTools.ValidUrl(stage.FigmaUrl))
                throw new ArgumentException($"Paste a valid https://www.figma.com/design/… file or frame link for {stage.Name}.");
            // Both conditions must hold, so a Codex review stage or a Claude implementation stage
            // with browser testing on still fails.
            if (stage.BrowserTesting && (stage.Agent != Agent.Codex || stage.Role != StageRole.Implementation))
                throw new ArgumentException("Isolated browser testing is currently available for Codex implementation stages. Disable it on other stage types.");
        }
    }
}
