/*
 * Describes one configured pipeline stage: role, agent, model and effort, account profile,
 * verification, review pause, tool and tracker access, loop counts, with optional defaults.
 */
namespace Pelnotro.Native;

public sealed record Stage(string Name, StageRole Role, Agent Agent, string Model = "", string Instructions = "",
    bool RequireChanges = false, bool RequiresDocker = false, string Verification = "", Guid? ProfileId = null,
    bool PauseBeforeReview = false, string Effort = "", bool AllowProjectSetup = true,
    bool BrowserTesting = false, string FigmaUrl = "", bool AllowFigmaWrites = false, int AutoContinue = 2, int FixLoops = 2,
    Guid? TrackerConnection = null, bool TrackerWrites = false);
