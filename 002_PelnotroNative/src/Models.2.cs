/*
 * Two immutable value-equality records: a workflow template with its stages, and a timestamped log
 * entry.
 */
namespace Pelnotro.Native;
/// <summary>
/// Omitted flags default to a built-in template with the second flag off.
/// </summary>
public sealed record WorkflowTemplate(string Id, string Name, string Audience, string Summary, string HowItWorks, Stage[] Stages, bool BuiltIn = true, bool NeedsFigma = false);
public sealed record LogEntry(DateTimeOffset Time, string Actor, string Kind, string Text);
