namespace Pelnotro.Native;

/// <summary>
/// Ready-made step-by-step workflows ("templates") that a non-developer can apply
/// in one click instead of configuring stages by hand. Each template is just a
/// starting point: after applying it, every stage stays editable and the workflow
/// can be saved as their own preset. Templates never run anything themselves.
/// </summary>
public static class WorkflowTemplates
{
    /// <summary>The placeholder a template stage gets for its Figma URL; <see cref="Apply"/> replaces it with the given URL.</summary>
    public const string FigmaPlaceholder = "{figma}";

    /// <summary>Plain-language explanation of how a workflow runs, shown in the UI.</summary>
    public const string Overview =
        "How an PELNOTRO workflow runs\n" +
        "• Stages run in order. A Plan stage reads the project (read-only) and writes a plan with an acceptance checklist; an Implementation stage edits files; a Review stage reads the result and answers PASS or FIX.\n" +
        "• Anything an implementation stage cannot finish is reported as open work. PELNOTRO continues it automatically for a few passes (set per stage), pauses with a specific action if you are needed (for example credentials), and never marks unfinished work done on its own.\n" +
        "• A FIX verdict sends the work back to implementation with the findings, up to the Review stage's fix-loop limit, then asks you.\n" +
        "• All stages share one short log of decisions, verified facts, open items and your notes. Add a note any time between stages and every later stage sees it.\n" +
        "• Automatic passes stop when the run reaches its token budget. You can always continue manually.\n" +
        "• Every setting here is a starting point: apply a template, then edit any stage, or save your edited workflow as your own template.";

    /// <summary>
    /// Built-in templates in display order.
    /// </summary>
    public static WorkflowTemplate[] BuiltIn { get; } = new[]
    {
        new WorkflowTemplate(
            "developer-feature", "Feature development", "Developer",
            "Plan a feature, build it, and have it reviewed. The everyday workflow.",
            "1. Planning (Claude, read-only) studies the project and writes a plan with an acceptance checklist.\n2. Implementation (Codex) builds every required item, runs the tests, and continues automatically if it reports open work.\n3. Review (Claude, read-only) checks the result against the checklist. FIX sends it back to implementation with the findings, twice at most.\nThe review waits for you to inspect the changed files first; turn that off in the Review stage for a fully automatic run.",
            new[]
            {
                Plan("Planning",
                    "You are a senior engineer planning work for another engineer. Study the existing code first, reuse what exists, and keep the plan small. End with an 'Acceptance checklist' of numbered REQUIRED items and a separate OPTIONAL list. Name the exact commands that verify the work."),
                Build("Implementation",
                    "You are a senior engineer. Implement the plan's required items completely, following the project's existing conventions. Write or update tests for what you change and run them. Do not add features that were not asked for.", passes: 2),
                Review("Review",
                    "You are a strict but fair reviewer. Check the work against the plan's acceptance checklist and the user's task. Answer FIX only for a failing required item or a high-severity defect; list everything else as notes.", loops: 2),
            },
            true, false),

        new WorkflowTemplate(
            "developer-bugfix", "Bug fix", "Developer",
            "Find the root cause first, fix it with a test that proves it, and review the fix.",
            "1. Diagnosis (read-only) reproduces the problem from the code and logs and names the root cause.\n2. Fix (Codex) writes a failing test first, makes the smallest change that fixes the cause, and runs the related tests.\n3. Review checks that the fix addresses the cause (not just the symptom) and did not break neighbours.",
            new[]
            {
                Plan("Diagnosis",
                    "Reproduce the bug by reading the code, tests and logs. Identify the root cause with evidence (file and line). Propose the smallest safe fix and the test that would have caught it. Do not change anything."),
                Build("Fix",
                    "Write a failing test that reproduces the bug, then make the smallest change that fixes the root cause and makes it pass. Run the related tests. Do not refactor unrelated code.", passes: 1),
                Review("Review",
                    "Check that the root cause is fixed rather than hidden, that a test covers it, and that nothing nearby regressed. FIX only for a real defect.", loops: 1),
            },
            true, false),

        new WorkflowTemplate(
            "developer-refactor", "Refactor / tech debt", "Developer",
            "Improve structure without changing behaviour, with tests as the safety net.",
            "1. Planning maps the code, lists risks and proposes small safe steps.\n2. Refactor (Codex) applies the steps, running the existing tests after each, and may not change behaviour.\n3. Review confirms behaviour is unchanged and the structure is actually better.",
            new[]
            {
                Plan("Planning",
                    "Map the code that will change, its callers and its tests. List the risks and propose small, behaviour-preserving steps. Identify which existing tests protect it and where coverage is missing."),
                Build("Refactor",
                    "Apply the planned steps in small increments. Behaviour must not change: run the existing tests after each step and add characterization tests where coverage is missing. Do not add features or fix unrelated bugs.", passes: 2),
                Review("Review",
                    "Verify behaviour is unchanged (tests, public interfaces, error handling) and that the code is meaningfully simpler or clearer. FIX only for a behaviour change or a high-severity defect.", loops: 2, pause: true),
            },
            true, false),

        new WorkflowTemplate(
            "prototype-mvp", "Prototype / MVP builder", "Developer",
            "Go from an idea to a working first version with more automatic passes.",
            "1. Planning chooses the smallest stack and features that prove the idea.\n2. Build (Codex) gets up to four automatic passes to finish the required items and make it run.\n3. Review checks that it runs and covers the core idea, allowing one fix loop.",
            new[]
            {
                Plan("Planning",
                    "Choose the simplest stack and the smallest set of features that prove the idea. Prefer boring, well-known tools. End with an 'Acceptance checklist' of REQUIRED items and a short OPTIONAL list."),
                Build("Build",
                    "Build the first working version of the required items. Make it run end to end and document how to start it in the README. Keep it small and clear.", passes: 4),
                Review("Review",
                    "Check that it starts, that the core idea works, and that the README is accurate. FIX only for something that stops the core idea from working.", loops: 1),
            },
            true, false),

        new WorkflowTemplate(
            "qa-automation", "QA: test plan & automation", "QA",
            "Plan the testing, write and run automated tests, and get a QA report.",
            "1. Test plan (read-only) turns requirements into risk-based test cases and an acceptance checklist.\n2. Test automation (Codex) writes the tests, runs them, and records real failures as defects instead of changing the product code.\n3. QA report (Claude) judges coverage against the plan and lists defects and gaps with severity.",
            new[]
            {
                Plan("Test plan",
                    "You are a QA engineer. From the requirements and the code, list risks and write prioritized test cases (happy path, edge cases, error handling, permissions). End with an 'Acceptance checklist' of REQUIRED tests and name the command that runs them."),
                Build("Test automation",
                    "Write the planned automated tests in the project's existing test framework and run them. If a test fails because the product is wrong, keep the test, do NOT change product code, and record the defect with steps to reproduce in qa-report.md. Report anything you cannot test as an PELNOTRO_UNVERIFIED line.", passes: 2),
                Review("QA report",
                    "Judge test coverage against the test plan. List defects and gaps with severity (high, medium, low). Answer FIX only if required tests are missing or broken tests were hidden.", loops: 2),
            },
            true, false),

        new WorkflowTemplate(
            "qa-exploratory", "QA: exploratory web testing", "QA",
            "Drive the real web app in an isolated browser, capture evidence, and report defects.",
            "1. Test charter (read-only) lists the user flows, roles and screen sizes to try.\n2. Exploratory run (Codex with isolated browser tests) starts the app on a test database, walks the flows, saves screenshots in a folder, and writes defects to qa-report.md.\n3. Review checks that the report is evidence-based and covers the charter.\nThe first run asks for browser permissions; you can allow them once or remember them per project.",
            new[]
            {
                Plan("Test charter",
                    "You are a QA engineer. List the user flows, roles and screen sizes (for example 360, 768, 1024 and 1440 pixels) worth testing, and what a defect looks like for each. Name how to start the app on a test database."),
                Build("Exploratory run",
                    "Start the app against the isolated test database provided, then use the browser tools to walk each charter flow for each role and screen size. Save screenshots in a screenshots folder (not the project root). Write every defect to qa-report.md with steps, expected, actual and a screenshot name. Do not fix product code. Stop any server you start.", passes: 2, browser: true),
                Review("Report review",
                    "Check that qa-report.md is specific and reproducible, backs defects with evidence, and covers the charter. FIX only if the report is vague or skips required flows.", loops: 1),
            },
            true, false),

        new WorkflowTemplate(
            "uiux-figma-design", "UI/UX: design in Figma", "UI/UX designer",
            "Brief, design in Figma through the official connection, and review the result.",
            "1. Design brief (read-only) reads the Figma file and clarifies goals, users and constraints.\n2. Design canvas (Codex, Figma) creates or edits the design. Canvas edits are off until you enable them on this stage.\n3. Design review checks the result against the brief.\nYou need the Figma connection (Connections page) and a link to the Figma file or frame.",
            new[]
            {
                new Stage("Design brief", StageRole.Plan, Agent.Codex, "",
                    "Read the linked Figma file. Summarize the goal, users and constraints, and propose the screens, states and components to design. Do not edit the canvas.",
                    FigmaUrl: FigmaPlaceholder),
                new Stage("Design canvas", StageRole.Design, Agent.Codex, "",
                    "Create or refine the designs from the brief using the design system's components and tokens. Cover empty, loading and error states. Report the resulting Figma link.",
                    FigmaUrl: FigmaPlaceholder),
                new Stage("Design review", StageRole.Review, Agent.Codex, "",
                    "Review the design against the brief: hierarchy, spacing, consistency, accessibility (contrast, targets) and states. FIX only for a real gap against the brief.",
                    PauseBeforeReview: true, FixLoops: 1, FigmaUrl: FigmaPlaceholder),
            },
            true, true),

        new WorkflowTemplate(
            "uiux-implement-design", "UI/UX: build a screen from a design", "UI/UX designer",
            "Turn a design or description into responsive UI and check it visually.",
            "1. Plan lists the screens, components and breakpoints.\n2. Build (Codex with isolated browser tests) implements the UI, then opens it at 360, 768, 1024 and 1440 pixels and saves screenshots.\n3. Visual review checks layout, states and accessibility from the code and the screenshots reported.",
            new[]
            {
                Plan("Plan",
                    "List the screens, components, states (empty, loading, error) and breakpoints. Reuse existing components. End with an 'Acceptance checklist' of REQUIRED items."),
                Build("Build UI",
                    "Implement the planned UI with the project's existing styling approach. Use the browser tools to open it at 360, 768, 1024 and 1440 pixels, fix overflow and spacing problems, and save screenshots in a screenshots folder. Check keyboard focus and color contrast.", passes: 2, browser: true),
                Review("Visual review",
                    "Check responsive layout, states, accessibility and consistency against the plan. FIX only for something that breaks a required item.", loops: 1),
            },
            true, false),

        new WorkflowTemplate(
            "reviewer-code-review", "Code review only", "Reviewer & security",
            "A single read-only review of the current code or a change, with a verdict.",
            "One read-only review stage. It reads the project (or the part you describe in your task), reports findings with severity, and answers PASS or FIX. It never edits files. Use it before merging, or on code you did not write.",
            new[]
            {
                Review("Code review",
                    "Review the code described in the task. Report findings by severity (high, medium, low) with file and line. Cover correctness, security, error handling, tests and maintainability. Answer FIX only for a high-severity defect.", loops: 0, pause: false),
            },
            true, false),

        new WorkflowTemplate(
            "security-audit", "Security audit", "Reviewer & security",
            "Model the threats, then audit the code against them and report.",
            "1. Threat model (read-only) lists assets, entry points and likely attacks.\n2. Audit (read-only review) checks the code for those risks (injection, authorization, secrets, dependencies, unsafe defaults) and reports findings with severity and a fix suggestion.\nNothing is edited. Use findings to start a fix workflow afterwards.",
            new[]
            {
                Plan("Threat model",
                    "List the assets, trust boundaries and entry points, and the most likely attacks. Prioritize by impact. Do not change anything."),
                Review("Security audit",
                    "Audit the code against the threat model: injection, authentication and authorization, secrets handling, dependency risks, unsafe defaults and error leakage. Report each finding with severity, location and a concrete fix. Answer FIX if any high-severity issue exists.", loops: 0, pause: false),
            },
            true, false),

        new WorkflowTemplate(
            "docs-writer", "Documentation writer", "Docs & research",
            "Write accurate documentation from the real code and have it checked.",
            "1. Outline (read-only) decides what the documentation must cover and for whom.\n2. Write (Codex) creates the docs, running every command it documents.\n3. Review checks the docs against the code for accuracy and gaps.",
            new[]
            {
                Plan("Outline",
                    "Decide the audience and what the documentation must cover (setup, usage, configuration, troubleshooting). Outline the pages and the commands that must be verified."),
                Build("Write docs",
                    "Write the documentation described in the outline. Run every command you document and use the real output. Only change documentation files.", passes: 1),
                Review("Accuracy review",
                    "Check the docs against the code: wrong commands, outdated paths and missing steps. FIX only for inaccurate or missing required content.", loops: 1),
            },
            true, false),

        new WorkflowTemplate(
            "research-spike", "Research / spike", "Docs & research",
            "Investigate a question in the codebase and get a written report. No edits.",
            "One read-only Plan stage. It reads the project to answer your question, compares options, and writes a report with a recommendation and its risks. Nothing is changed. Use it to decide before you build.",
            new[]
            {
                Plan("Investigation",
                    "Answer the question in the task by reading the project. Compare the realistic options with evidence (file references), note risks and unknowns, and end with a clear recommendation. Do not change anything."),
            },
            true, false),
    };

    /// <summary>Who a template is for, shown in the UI.</summary>
    public static readonly string[] Audiences = { "Developer", "QA", "UI/UX designer", "Reviewer & security", "Docs & research" };

    private static Stage Plan(string name, string text, Agent agent = Agent.Claude) =>
        new(name, StageRole.Plan, agent, "", text);

    private static Stage Build(string name, string text, int passes = 2, bool browser = false,
        string verification = "", Agent agent = Agent.Codex) =>
        new(name, StageRole.Implementation, agent, "", text, true, PauseBeforeReview: false,
            Verification: verification, BrowserTesting: browser, AutoContinue: passes);

    private static Stage Review(string name, string text, int loops = 2, bool pause = true, Agent agent = Agent.Claude) =>
        new(name, StageRole.Review, agent, "", text, PauseBeforeReview: pause, FixLoops: loops);

    /// <summary>
    /// Turns a template into concrete stages: the Figma placeholder becomes the given
    /// URL, and the agent of every stage without a Figma link can be switched to
    /// <paramref name="agent"/> with its default model and strength. Profiles and explicit
    /// models always reset (they are tied to the old agent). Throws if the template needs
    /// a Figma URL and none or an invalid one is given.
    /// </summary>
    public static Stage[] Apply(this WorkflowTemplate template, string figmaUrl = "", Agent? agent = null)
    {
        if (template.NeedsFigma && !FigmaTools.ValidUrl(figmaUrl))
        {
            throw new ArgumentException("Paste a valid https://www.figma.com/design/… file or frame link for this workflow.");
        }
        return template.Stages.Select(stage =>
        {
            var url = stage.FigmaUrl == FigmaPlaceholder ? figmaUrl : stage.FigmaUrl;
            var chosen = url.Length > 0 ? stage.Agent : agent ?? stage.Agent;
            return stage with { FigmaUrl = url, Agent = chosen, Model = "", Effort = "", ProfileId = null };
        }).ToArray();
    }

    /// <summary>
    /// Builds a user template from edited stages: profiles are reset (they are tied to
    /// the default that was edited away) and everything else is kept as-is.
    /// </summary>
    public static WorkflowTemplate FromStages(string name, string audience, Stage[] stages)
    {
        return new WorkflowTemplate(
            "user-" + Guid.NewGuid().ToString("N")[..10],
            name.Trim(),
            audience,
            "Saved from your own workflow.",
            "Your own template: the stages and settings exactly as you saved them. Apply it to start a chat with the same workflow.",
            stages.Select(stage => stage with { ProfileId = null }).ToArray(),
            false, false);
    }
}
