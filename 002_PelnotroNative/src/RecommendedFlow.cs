namespace Pelnotro.Native;

/// <summary>Fleet of stages recommended for a request.</summary>
public sealed record RecommendedFlow(
    WorkflowTemplate Template,
    Stage[] Stages,
    string Size,
    long TokenBudget,
    string[] Notes,
    bool MissingFigmaLink,
    IReadOnlyDictionary<string, string> Labels)
{
    /// <summary>Readable label of the stage at the given index: agent, model and effort.</summary>
    public string Describe(int index)
    {
        var stage = Stages[index];
        // A label keyed by agent and model wins; without one an empty model reads as "default
        // model".
        var name = Labels.TryGetValue(stage.Agent + "|" + stage.Model, out var label)
            ? label : stage.Model.Length == 0 ? "default model" : stage.Model;
        // Empty parts such as a blank effort are dropped so no stray separator appears.
        return string.Join(" · ", new[] { stage.Agent.ToString(), name, stage.Effort }.Where(part => part.Length > 0));
    }
}
