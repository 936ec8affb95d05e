namespace Pelnotro.Native;

/// <summary>The coding-agent CLIs the program drives. The first member is a real agent: default(Agent) means "nothing fits".</summary>
public enum Agent { Codex, Claude, Antigravity, OpenCode, Kilo, Gemini, Freebuff }

public enum StageRole { Plan, Design, Implementation, Review }

/// <summary>Pending is the status of a newly created run that has not started yet.</summary>
public enum RunStatus { Pending, Running, NeedsAttention, Interrupted, Completed, Failed, Cancelled, Skipped }

/// <summary>The next action after a run stopped; None for a run that has not stopped.</summary>
public enum Recovery
{
    None, RunStage, Continue, ReviewFix, RestartWorkflow, HumanHandoffRequired, BlockedUser, HardPolicyRejected,
    PassRejected, Verification, ReviewApproved, ReviewWithNotes, Pause, BudgetLimit
}

public enum ConnectionState { NotInstalled, Unverified, SignedIn, SignedOut, Verified, Failed, Error }

public enum AccessState { SignedOut, Invalid, Expired, Ready }

public enum ModelTier { Light, Standard, Strong }

public enum TrackerKind { Jira, Trello, GitHub, GitLab }

public enum TrackerAuth { ApiToken, Browser }
