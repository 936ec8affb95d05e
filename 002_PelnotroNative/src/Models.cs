/*
 * Immutable records describe a workflow run and an external command to launch. WorkflowRun holds
 * its stages, current position, results, token counters and log as init-only properties, so a
 * changed run is a new instance. It derives which stage a retry restarts from and whether a retry
 * is allowed.
 */
using System.Text.Json;

namespace Pelnotro.Native;

public sealed record WorkflowRun(
    Guid Id, DateTimeOffset Created, string Project, string Task, Stage[] Stages)
{
    public Guid? SessionId { get; init; }
    public string SourceProject { get; init; } = "";
    public string WorktreeBranch { get; init; } = "";
    public string ConversationContext { get; init; } = "";
    public RunStatus Status { get; init; }
    public Recovery Recovery { get; init; }
    public int StageIndex { get; init; }
    public string Detail { get; init; } = "";
    public StageResult[] Completed { get; init; } = [];
    public StageResult? Current { get; init; }
    public StageResult? ReviewFeedback { get; init; }
    public Dictionary<string, string>? Baseline { get; init; }
    public RunActivity[] Activities { get; init; } = [];
    public DateTimeOffset? StageStartedAt { get; init; }
    public string HandoffPrompt { get; init; } = "";
    public bool ReviewApproved { get; init; }
    public FileChange[] ManualReviewChanges { get; init; } = [];
    public string ManualVerification { get; init; } = "";
    public Dictionary<string, string>? ApprovedSnapshot { get; init; }
    public StageOutcome? Outcome { get; init; }
    public string[] Limitations { get; init; } = [];
    public LogEntry[] Log { get; init; } = [];
    public long TokenBudget { get; init; } = 6_000_000;
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public long CachedTokens { get; init; }
    public string ResumeKey { get; init; } = "";
    public string ResumeId { get; init; } = "";
    public string Progress { get; init; } = "";
    public TrackerLink? Tracker { get; init; }

    /// <summary>
    /// For a review fix, the retry goes back to the latest Implementation or Design stage before
    /// the current one, since Stages[..StageIndex] leaves out the current stage. With stages
    /// Design, Implementation, Review and StageIndex 2, the result is 1. If no such stage comes
    /// earlier, FindLastIndex yields -1. Every other recovery mode retries the current stage.
    /// </summary>
    public int RetryStageIndex => Recovery == Recovery.ReviewFix
        ? Array.FindLastIndex(Stages[..StageIndex],
            stage => stage.Role is StageRole.Implementation or StageRole.Design)
        : StageIndex;

    /// <summary>
    /// Only failed, cancelled or interrupted runs can be retried, and never when recovery calls for
    /// restarting the whole workflow.
    /// </summary>
    public bool CanRetry => Status is RunStatus.Failed or RunStatus.Cancelled or RunStatus.Interrupted
        && Recovery != Recovery.RestartWorkflow;
}

/// <summary>
/// Only Executable and Arguments are required. When a caller omits them, Environment is null and
/// CaptureLimit is 1,000,000.
/// </summary>
public sealed record Command(
    string Executable, string[] Arguments,
    IReadOnlyDictionary<string, string?>? Environment = null, int CaptureLimit = 1_000_000);
