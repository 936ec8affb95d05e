/*
 * Runs a workflow run's stages in order and decides where it stops. ExecuteAsync claims the
 * project, lets ResumeAsync reshape a stopped run, then loops over stages. Each stage runs an
 * agent, diffs the workspace against a baseline, and either advances, loops back automatically, or
 * stops with a Recovery. The local Publish, Record and Stop functions share the captured run under
 * one lock; every change is saved and pushed through update. The finally block always stops the
 * test database and tagged processes and releases the project.
 */
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

/// <summary>The execution half: runs a run's stages from StageIndex and settles it where it stops.</summary>
public sealed partial class WorkflowEngine
{
    /// <summary>
    /// Limits each non-interactive agent run; its minutes also appear in the timeout failure
    /// message.
    /// </summary>
    static readonly TimeSpan StageTimeout = TimeSpan.FromMinutes(60);
    /// <summary>
    /// Limits each configured verification command, both after a stage and when ResumeAsync
    /// rechecks manual edits.
    /// </summary>
    static readonly TimeSpan VerificationTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Multiline makes ^ match at each line start, so a bulleted or backticked line works too: "-
    /// `PELNOTRO_REVIEW_VERDICT: FIX`" yields FIX. Only the last match in a report counts.
    /// </summary>
    static readonly Regex Verdict = new(@"^\s*(?:[-*•]\s*)?`?PELNOTRO_REVIEW_VERDICT:\s*(PASS|FIX)\b", RegexOptions.Multiline);
    // The wording AgentActivityParser gives every "Usage" activity.
    static readonly Regex Usage = new(@"input (\d+) \(cached (\d+)\) / output (\d+)");

    /// <summary>
    /// Runs the run's stages from StageIndex until it completes or stops for the user, saving and
    /// publishing the run after every change. A stop leaves it Failed (retryable) with the Recovery
    /// that tells the next step, or NeedsAttention for a Freebuff handoff; cancelling the token
    /// leaves it Cancelled. The first agent request of a call is the user's; every later one is
    /// automatic and stays within the token budget.
    /// </summary>
    public async Task<WorkflowRun> ExecuteAsync(WorkflowRun run, string instructions, Action<WorkflowRun> update,
        Action<string> progress, CancellationToken token, bool continueToReview = false,
        string? interactiveReport = null, bool acceptLimitations = false)
    {
        var key = ProjectKey(run.Project);
        // The claim comes before the try, so a refused call never reaches the finally that would
        // release another call's claim.
        if (!activeProjects.TryAdd(key, 0))
            throw new InvalidOperationException("A workflow or dependency setup is already running in this project. Stop it first.");
        // Record runs from agent callbacks, so updating and saving the shared run happen under
        // this lock to keep concurrent updates from losing each other.
        var gate = new object();
        TestDatabase? database = null;
        // Once a database start has returned a note, later Docker stages in this call do not try
        // again.
        string databaseNote = "";
        // The user's instructions reach only the agent run that comes before the next stage
        // advances; they are cleared after a stage finishes.
        var guidance = instructions.Trim();
        // Stays false until the first agent run, so the budget check never refuses the user's own
        // request.
        var automatic = false;
        // Automatic continuation passes per stage index, counted only within this call.
        var passes = new Dictionary<int, int>();
        // Automatic fix loops used per review stage index.
        var loops = new Dictionary<int, int>();

        void Publish(WorkflowRun next)
        {
            // update runs outside the lock, so a slow listener does not block recording.
            lock (gate) { run = next; store.Save(next); }
            update(next);
        }
        void Record(int index, string kind, string message)
        {
            WorkflowRun next;
            lock (gate)
            {
                // Secrets are stripped before the message is stored as an activity.
                next = WithActivity(run, index, kind, AgentActivityParser.Safe(message));
                // "input 1200 (cached 800) / output 300" adds 1200, 800 and 300 to the totals.
                // OverBudget then counts 400 fresh tokens.
                if (kind == "Usage" && Usage.Match(message) is { Success: true } usage)
                    next = next with
                    {
                        InputTokens = next.InputTokens + long.Parse(usage.Groups[1].Value),
                        CachedTokens = next.CachedTokens + long.Parse(usage.Groups[2].Value),
                        OutputTokens = next.OutputTokens + long.Parse(usage.Groups[3].Value)
                    };
            }
            Publish(next);
            progress(message);
        }
        WorkflowRun Stop(RunStatus status, Recovery recovery, string detail, int index, string kind = "Attention")
        {
            // Clearing Progress hides the stage counter. The returned run is the one just
            // published.
            Publish(WithActivity(run, index, kind, detail) with { Status = status, Recovery = recovery, Detail = detail, Progress = "" });
            return run;
        }
        // Adds one log entry per text, all labelled with the stage.
        WorkflowRun Note(WorkflowRun value, Stage stage, string kind, IEnumerable<string> texts) => value with
        {
            Log = texts.Aggregate(value.Log, (log, text) => WorkflowLog.Append(log, new LogEntry(DateTimeOffset.Now, StageLabel(stage), kind, text)))
        };
        bool Automatic(out string denied)
        {
            denied = "";
            try
            {
                // Without the automatic-loops entitlement a run never continues or loops on its own.
                if (RequireAccess() is not { Entitlements.AutomaticLoops: false }) return true;
                denied = "Your plan does not include automatic passes. ";
            }
            catch (InvalidOperationException error) { denied = error.Message + " "; }
            return false;
        }

        try
        {
            // Rewinds or accepts limitations before the stage loop reads StageIndex.
            run = await ResumeAsync(run, continueToReview, acceptLimitations, token);
            Publish(run with { Status = RunStatus.Running, Recovery = Recovery.None, Detail = "" });
            while (run.StageIndex < run.Stages.Length)
            {
                // Cancellation between stages lands in the OperationCanceledException handler and
                // marks the run Cancelled.
                token.ThrowIfCancellationRequested();
                var index = run.StageIndex;
                var stage = run.Stages[index];
                var implementation = stage.Role == StageRole.Implementation;
                var writing = implementation || stage.Agent == Agent.Freebuff;
                if (automatic && OverBudget(run))
                    return Stop(RunStatus.Failed, Recovery.BudgetLimit, $"The run used its token budget ({run.TokenBudget:N0} fresh input tokens). Completed stages stay saved; retry to continue {stage.Name}.", index);
                // The snapshot lets ResumeAsync list the files the user edits while paused. With
                // existing limitations, the Recovery offers continuing with notes.
                if (stage.Role == StageRole.Review && stage.PauseBeforeReview && !run.ReviewApproved && index > 0)
                {
                    Publish(run with { ApprovedSnapshot = await workspace.CaptureAsync(run.Project, token) });
                    return Stop(RunStatus.Failed, run.Limitations.Length > 0 ? Recovery.ReviewWithNotes : Recovery.ReviewApproved,
                        $"Paused before {stage.Name}. Review the changed files, then continue to review.", index, "Waiting");
                }
                // A stage is first on its initial visit in this call, or again after a fix loop
                // removes its entry.
                var first = !passes.ContainsKey(index);
                passes.TryAdd(index, 0);
                var profile = accounts.Resolve(stage.Agent, stage.ProfileId);
                var account = profile?.Name ?? AccountProfiles.DefaultLabel;
                // The pass label is one-based: passes[index] = 1 shows "automatic pass 2".
                Publish(WithActivity(run, index, "Stage", $"{stage.Name} · {stage.Agent} · {account}" +
                    (passes[index] > 0 ? $" · automatic pass {passes[index] + 1}" : "")) with
                    { StageStartedAt = DateTimeOffset.Now, Progress = $"Stage {index + 1} / {run.Stages.Length} · {stage.Name}", Detail = $"Running {stage.Name} with {stage.Agent}." });
                // Freebuff is run by the user, so its environment is not checked here.
                if (first && stage.Agent != Agent.Freebuff)
                {
                    // Both checks return a message instead of sending a model request that cannot succeed.
                    var problem = await Browsers.CheckAsync(run.Project, [stage], line => Record(index, "Environment", line), token);
                    // Dependencies are checked only when the browser check found nothing.
                    if (problem.Length == 0) problem = await Dependencies.CheckAsync(run.Project, [stage], token, line => Record(index, "Environment", line));
                    if (problem.Length > 0) return Stop(RunStatus.Failed, Recovery.RunStage, problem, index);
                }
                // The test database lives for the rest of this call and is removed when it ends.
                if (stage.RequiresDocker && stage.Agent != Agent.Freebuff && database is null && databaseNote.Length == 0
                    && TestDatabases.Detect(run.Project, run.Task) is { Length: > 0 } kind)
                    (database, databaseNote) = await databases.StartAsync(kind, run.Id, stage.AllowProjectSetup, line => Record(index, "Environment", line), token);
                var environmentNote = stage.RequiresDocker ? databaseNote : "";
                var earlier = Array.Empty<FileChange>();
                // A stage keeps its baseline across its retries and passes, and a handoff keeps the
                // one taken before the user's turn.
                if (writing && (run.Baseline is null || run.Current is null && interactiveReport is null))
                {
                    // Changes of a previous attempt are carried over so re-baselining does not
                    // drop them.
                    earlier = run.Current?.Changes ?? [];
                    var snapshot = await workspace.CaptureAsync(run.Project, token);
                    await baselines.SaveAsync(run.Project, snapshot, token);
                    Publish(run with { Baseline = snapshot });
                }
                // With no pasted report the run stops here; a later call passes the report as
                // interactiveReport.
                if (stage.Agent == Agent.Freebuff && interactiveReport is null)
                {
                    Publish(run with { HandoffPrompt = AgentCli.Prompt(run, stage, guidance, environmentNote) });
                    return Stop(RunStatus.NeedsAttention, Recovery.HumanHandoffRequired,
                        $"Your turn: run {stage.Name} in Freebuff from the project terminal with the stage prompt, then paste its final report.", index, "Waiting");
                }

                // Kept to tell whether this pass leaves the same open items as the last one.
                var before = run.Outcome;
                var report = new AgentCli.Report(stage.Agent, progress, activity => Record(index, activity.Kind, activity.Message));
                CommandResult result;
                // The run tag lets ProcessCleanup find what the stage started; the database settings
                // reach the agent and the verification command alike.
                Dictionary<string, string?> runEnvironment = new() { [ProcessCleanup.Variable] = run.Id.ToString("N") };
                if (database is not null && stage.RequiresDocker)
                    foreach (var (name, value) in database.Environment) runEnvironment[name] = value;
                // The agent gets a copy, while the verification command later gets only
                // runEnvironment, without the approval and preview variables.
                var environment = new Dictionary<string, string?>(runEnvironment);
                if (stage.Agent == Agent.Freebuff)
                {
                    report.AcceptHandoff(interactiveReport!);
                    store.AppendStageLog(run, index, $"[{DateTimeOffset.Now:u}] Freebuff handoff report\n{report.Text}\n");
                    // The report is consumed once, so a later Freebuff stage in the same call
                    // hands off again.
                    interactiveReport = null;
                    result = new CommandResult(0, report.Text, "");
                }
                else
                {
                    using var tracker = OpenTracker(run, stage, message => Record(index, "Tool", message));
                    // A browser is attached only for Codex implementation stages with browser
                    // testing enabled.
                    var browser = stage.BrowserTesting && stage.Agent == Agent.Codex && implementation ? Browsers.For(run, index) : null;
                    // Browser and Figma tools ask for approvals, which only the app-server hands back to PELNOTRO.
                    var interactive = stage.Agent == Agent.Codex && (browser is not null || stage.FigmaUrl.Length > 0)
                        && commands is IInteractiveAgentRunner;
                    var resume = AgentCli.ResumeIdFor(run, stage, index);
                    // A stored resume id continues the earlier agent session with the shorter
                    // resume prompt.
                    var prompt = resume.Length > 0 ? AgentCli.ResumePrompt(run, stage, guidance) : AgentCli.Prompt(run, stage, guidance, environmentNote);
                    var command = accounts.Scope(AgentCli.For(stage, prompt, store.CacheDirectory, browser, interactive, resume, tracker), profile);
                    // TryAdd lets the run tag and database settings win over the command's own
                    // variables of the same name.
                    foreach (var (name, value) in command.Environment ?? new Dictionary<string, string?>()) environment.TryAdd(name, value);
                    environment["PELNOTRO_APPROVAL_CHAT"] = run.SessionId?.ToString();
                    environment["PELNOTRO_APPROVAL_ACCOUNT"] = stage.ProfileId?.ToString();
                    if (interactive) environment["PELNOTRO_PREVIEW_DIRECTORY"] = PreviewEvidence.DirectoryFor(store, run, index);
                    command = command with { Environment = environment };
                    // The prompt argument is logged as "<prompt>" and the rest is passed through
                    // Safe.
                    store.AppendStageLog(run, index, $"[{DateTimeOffset.Now:u}] {stage.Name} · {stage.Agent} · {account}\n$ {command.Executable} " +
                        AgentActivityParser.Safe(string.Join(" ", command.Arguments.Select(argument => argument == prompt ? "<prompt>" : argument))) + "\n");
                    void Line(string line)
                    {
                        store.AppendStageLog(run, index, AgentActivityParser.Safe(line) + "\n");
                        report.Read(line);
                    }
                    result = interactive
                        ? await ((IInteractiveAgentRunner)commands).RunInteractiveAsync(command, run.Project, stage, prompt, Line, message => Record(index, "Tool", message), token)
                        : await commands.RunAsync(command, run.Project, StageTimeout, stage.Agent is Agent.Codex or Agent.Claude ? prompt : null, Line, token);
                    store.AppendStageLog(run, index, $"Exit code: {result.ExitCode}\n" + (string.IsNullOrWhiteSpace(result.Error) ? "" : AgentCli.Excerpt(result.Error.Trim(), 4000) + "\n"));
                }
                // Every agent request after this one is automatic and subject to the budget.
                automatic = true;

                var changes = Array.Empty<FileChange>();
                if (writing && run.Baseline is { } baseline)
                {
                    changes = Workspace.Changes(baseline, await workspace.CaptureAsync(run.Project, token));
                    changes = earlier.Where(change => !changes.Any(next => next.Path == change.Path))
                        .Concat(await CountedAsync(run.Project, baseline, changes, token)).OrderBy(change => change.Path, StringComparer.Ordinal).ToArray();
                }
                // Only implementation and design reports are parsed for blockers and open items.
                var outcome = stage.Role is StageRole.Implementation or StageRole.Design ? StageOutcome.Parse(report.Text) : StageOutcome.Empty;
                var diagnostics = report.Denied.Length > 0 ? "Denied: " + report.Denied : "";
                var stageResult = new StageResult(stage.Name, stage.Agent, report.Text, diagnostics, changes, account, stage.Model, stage.Effort);
                // The result and session id are saved before any failure check, so a retry can
                // resume the same agent session.
                Publish(Note(run, stage, "Fact", WorkflowLog.ParseFacts(report.Text)) with
                {
                    Current = stageResult, ResumeId = report.SessionId, ResumeKey = $"{index}:{stage.Agent}"
                });
                if (result.ExitCode != 0 || report.Failure.Length > 0 || report.Text.Length == 0)
                {
                    // A reported failure wins over a timeout, a timeout over a non-zero exit, and
                    // an empty report comes last.
                    var reason = report.Failure.Length > 0 ? report.Failure
                        : result.TimedOut ? $"It did not finish within {StageTimeout.TotalMinutes:0} minutes."
                        : result.ExitCode != 0 ? Failure(AgentCli.Executable(stage.Agent), result) : "It returned no report.";
                    if (IsAccountLimit(reason)) reason += " This account reached a usage limit: retry later or with another account.";
                    if (stage.Model.Length > 0 || stage.Effort.Length > 0)
                    {
                        // A model or effort mismatch is added when the catalog can say; a catalog
                        // that fails to load adds nothing.
                        try { reason += Mismatch(await Catalog.LoadAsync(stage.Agent, stage.ProfileId, run.Project, false, token), stage) is { } mismatch ? " " + mismatch : ""; }
                        catch (InvalidOperationException) { }
                    }
                    // Denied tool requests turn the stop into a policy rejection rather than a
                    // plain retry.
                    return Stop(RunStatus.Failed, report.Denied.Length > 0 ? Recovery.HardPolicyRejected : Recovery.RunStage,
                        $"{stage.Name} failed: {StripAnsi(reason).Trim()}", index);
                }

                if (stage.Role == StageRole.Review)
                {
                    var verdict = Verdict.Matches(report.Text).LastOrDefault()?.Groups[1].Value ?? "";
                    if (verdict.Length == 0)
                        return Stop(RunStatus.Failed, Recovery.RunStage, $"{stage.Name} finished without a PELNOTRO_REVIEW_VERDICT line. Retry the review.", index);
                    Publish(Note(Note(run, stage, "Verdict", [verdict]), stage, "Finding", WorkflowLog.FindingsDigest(report.Text)));
                    if (verdict == "FIX")
                    {
                        // The fix goes to the last implementation or design stage before this
                        // review; -1 when there is none.
                        var target = Array.FindLastIndex(run.Stages[..index], item => item.Role is StageRole.Implementation or StageRole.Design);
                        var used = loops.GetValueOrDefault(index);
                        var denied = "";
                        // With FixLoops = 2, the first two FIX verdicts rerun the target
                        // automatically, and the third stops with ReviewFix.
                        if (target >= 0 && used < stage.FixLoops && Automatic(out denied) && !OverBudget(run))
                        {
                            loops[index] = used + 1;
                            // Removing the entry resets the target's automatic passes and makes it
                            // a first visit again, so its checks rerun.
                            passes.Remove(target);
                            Publish(WithActivity(Note(RewindTo(run, target), stage, "Loop", [$"Automatic fix loop {used + 1} of {stage.FixLoops}: {run.Stages[target].Name} addresses the review findings."]),
                                target, "Workflow", "Review asked for fixes; rerunning " + run.Stages[target].Name + ".") with { Recovery = Recovery.None });
                            continue;
                        }
                        return Stop(RunStatus.Failed, target >= 0 ? Recovery.ReviewFix : Recovery.RunStage,
                            denied + $"{stage.Name} asked for fixes" + (target >= 0 ? ". Rerun implementation to apply them." : "."), index);
                    }
                    // Clearing ReviewApproved makes a later review with a pause ask the user
                    // again.
                    Publish(Advance(run, stageResult, index) with { ReviewFeedback = null, ReviewApproved = false });
                    guidance = "";
                    continue;
                }
                // Blockers excuse a stage that must change files but changed none.
                if (implementation && stage.RequireChanges && changes.Length == 0 && outcome.Blockers.Length == 0)
                    return Stop(RunStatus.Failed, Recovery.RunStage, $"{stage.Name} finished without changing any file, but this stage requires changes.", index);
                var verificationFailed = false;
                if (Verification.Commands.TryGetValue(stage.Verification, out var check))
                {
                    // Runs with only the run tag and database settings.
                    var checkResult = await commands.RunAsync(check with { Environment = runEnvironment }, run.Project, VerificationTimeout, null, null, token);
                    var text = CheckLog(stage.Verification, checkResult);
                    store.AppendStageLog(run, index, text + "\n");
                    Record(index, "Verification", text);
                    stageResult = stageResult with { Diagnostics = (diagnostics + "\n" + text).Trim() };
                    verificationFailed = checkResult.ExitCode != 0;
                    if (verificationFailed)
                        outcome = outcome with { Remaining = [.. outcome.Remaining, $"Make the configured verification `{stage.Verification}` pass (it exited with code {checkResult.ExitCode})."] };
                    Publish(run with { Current = stageResult });
                }
                Publish(Note(Note(Note(run, stage, "Blocker", outcome.Blockers), stage, "Open", outcome.Remaining), stage, "Check", outcome.Unverified) with
                {
                    // Checks the stage could not run travel on to the reviewer as limitations.
                    Limitations = run.Limitations.Concat(outcome.Unverified.Select(item => "Not verified · " + item)).Distinct().ToArray()
                });
                if (outcome.Blockers.Length > 0)
                {
                    Publish(run with { Outcome = outcome });
                    // Blockers stop the run regardless of the remaining passes.
                    return Stop(RunStatus.Failed, Recovery.BlockedUser, outcome.Describe(passes[index]), index);
                }
                if (outcome.Remaining.Length > 0)
                {
                    var used = passes[index];
                    // A pass that leaves the same items as the one before is stuck, not moving.
                    var stuck = before is { Remaining.Length: > 0 } && outcome.SameRemaining(before);
                    var denied = "";
                    // With AutoContinue = 2, passes 0 and 1 continue and the third pass stops.
                    if (!stuck && used < stage.AutoContinue && Automatic(out denied) && !OverBudget(run))
                    {
                        passes[index] = used + 1;
                        // used = 0 with AutoContinue = 2 reads "Automatic pass 2 of 3".
                        Publish(Note(run, stage, "Loop", [$"Automatic pass {used + 2} of {stage.AutoContinue + 1} for {outcome.Remaining.Length} open item(s)."]) with { Outcome = outcome });
                        continue;
                    }
                    // A verification failure decides the Recovery first, then a stuck pass, then
                    // the budget; otherwise it is a plain pause.
                    var recovery = verificationFailed ? Recovery.Verification : stuck ? Recovery.PassRejected : OverBudget(run) ? Recovery.BudgetLimit : Recovery.Pause;
                    var detail = denied + outcome.Describe(used);
                    // Open items stop the run before the review that follows, where they can be accepted.
                    if (recovery != Recovery.Verification && index + 1 < run.Stages.Length && run.Stages[index + 1].Role == StageRole.Review)
                    {
                        Publish(Advance(run, stageResult, index) with { Outcome = outcome });
                        return Stop(RunStatus.Failed, recovery, detail, index + 1);
                    }
                    Publish(run with { Outcome = outcome });
                    // Without a following review, a plain pause becomes a request to continue the
                    // same stage.
                    return Stop(RunStatus.Failed, recovery == Recovery.Pause ? Recovery.Continue : recovery, detail, index);
                }
                Publish(Advance(run, stageResult, index));
                guidance = "";
            }
            // The completion activity is attached to the last stage.
            return Stop(RunStatus.Completed, Recovery.None, $"Completed {run.Stages.Length} stage(s).", run.Stages.Length - 1, "Workflow");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of this token counts as a user stop; the listed exception types
            // below become a retryable failure, and others propagate.
            return Stop(RunStatus.Cancelled, Recovery.RunStage, "Stopped. Completed stages stay saved; retry to continue the pending stage.", run.StageIndex, "Stopped");
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            return Stop(RunStatus.Failed, Recovery.RunStage, error.Message, run.StageIndex);
        }
        finally
        {
            // Cleanup runs on every exit path, including a thrown exception.
            if (database is not null) await databases.StopAsync(database);
            // Stops anything the stages started under this run's tag.
            ProcessCleanup.StopTagged(run.Id.ToString("N"));
            // Releases the project so another workflow can start in it.
            activeProjects.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Prepares a stopped run to go on: a review fix reruns the implementation with the findings;
    /// open items before a review are accepted as limitations, or else reworked by their stage;
    /// continuing to review records what the user changed while the run was paused.
    /// </summary>
    async Task<WorkflowRun> ResumeAsync(WorkflowRun run, bool continueToReview, bool acceptLimitations, CancellationToken token)
    {
        // The last implementation or design stage before the current one; the Min keeps the slice
        // within Completed.
        var implementation = Array.FindLastIndex(run.Stages[..Math.Min(run.StageIndex, run.Completed.Length)],
            stage => stage.Role is StageRole.Implementation or StageRole.Design);
        // A review fix rewinds to the stored stage only when it lies within the completed stages.
        if (run.Recovery == Recovery.ReviewFix && run.RetryStageIndex is var target && target >= 0 && target < run.Completed.Length)
            return RewindTo(run, target);
        // The Min guards a StageIndex equal to the stage count.
        if (run.Outcome is { IsEmpty: false } outcome && run.Stages[Math.Min(run.StageIndex, run.Stages.Length - 1)].Role == StageRole.Review)
        {
            // A rejected (stuck) pass is accepted like an explicit choice. Each item becomes a
            // labelled limitation, and the review is approved.
            if (acceptLimitations || run.Recovery == Recovery.PassRejected)
                return run with
                {
                    Limitations = run.Limitations.Concat(outcome.Blockers.Select(item => "Blocked · " + item))
                        .Concat(outcome.Remaining.Select(item => "Not built · " + item))
                        .Concat(outcome.Unverified.Select(item => "Not verified · " + item)).Distinct().ToArray(),
                    Log = WorkflowLog.Append(run.Log, new LogEntry(DateTimeOffset.Now, "You", "Limit",
                        "Accepted open items: " + string.Join("; ", outcome.Blockers.Concat(outcome.Remaining)))),
                    Outcome = null,
                    ReviewApproved = true
                };
            // Otherwise the items go back to the implementation stage with the review feedback
            // kept. Without one, nothing is rewound here.
            if (implementation >= 0) return RewindTo(run, implementation) with { ReviewFeedback = run.ReviewFeedback };
        }
        if (!continueToReview) return run;
        var manual = Array.Empty<FileChange>();
        var verification = "";
        if (run.ApprovedSnapshot is { } approved)
        {
            // The implementation stage's verification runs again only when the user changed files
            // while paused.
            manual = Workspace.Changes(approved, await workspace.CaptureAsync(run.Project, token));
            if (manual.Length > 0 && implementation >= 0 && Verification.Commands.TryGetValue(run.Stages[implementation].Verification, out var check))
                verification = CheckLog(run.Stages[implementation].Verification,
                    await commands.RunAsync(check, run.Project, VerificationTimeout, null, null, token));
        }
        return run with { ReviewApproved = true, ManualReviewChanges = manual, ManualVerification = verification };
    }

    /// <summary>Moves a finished stage into Completed and points the run at the next one.</summary>
    static WorkflowRun Advance(WorkflowRun run, StageResult result, int index) => run with
    {
        Completed = [.. run.Completed, result],
        Current = null,
        Outcome = null,
        StageIndex = index + 1,
        Log = WorkflowLog.Append(run.Log, new LogEntry(DateTimeOffset.Now, StageLabel(run.Stages[index]), "Done",
            WorkflowLog.Digest(result.Report, 300) + (result.Changes.Length > 0 ? $" ({result.Changes.Length} file change(s))" : "")))
    };

    /// <summary>Fresh input tokens (input less cached) have reached the run's budget; 0 means no limit.</summary>
    static bool OverBudget(WorkflowRun run) => run.TokenBudget > 0 && run.InputTokens - run.CachedTokens >= run.TokenBudget;

    /// <summary>
    /// Adds one activity. A streamed "Output" replaces the stage's previous one, since each carries
    /// the whole text so far; the list keeps the newest 400.
    /// </summary>
    static WorkflowRun WithActivity(WorkflowRun run, int index, string kind, string message)
    {
        var list = run.Activities;
        // A streamed Output replaces the last entry only when that entry is Output from the same
        // stage.
        if (kind == "Output" && list.Length > 0 && list[^1] is { Kind: "Output" } last && last.StageIndex == index) list = list[..^1];
        // Keeping 399 old entries plus the new one caps the list at 400.
        return run with { Activities = [.. list.TakeLast(399), new RunActivity(DateTimeOffset.Now, index, kind, message)] };
    }
}
