using System.Text.RegularExpressions;

namespace Pelnotro.Native;

/// <summary>
/// The “I don’t know what to do” path: recommends a starter workflow, sizes the token budget,
/// assigns agents to roles and the cheapest model that can do each role, and writes the extra
/// instructions for the task at hand. It only reads what is already connected (no commands), so
/// it is pure and every decision carries a reason that can be shown to the person.
/// </summary>
public static class FlowRecommender
{
	/// <summary>
	/// Boundaries for family names: a separator or the start before, and a separator, digit or the
	/// end after, so "gpt-5-mini" and "flash2" match but "Maximum" or "promote" do not.
	/// </summary>
	const string Edge = @"(^|[\s\-_./:])";
	const string End = @"($|[\s\-_./:\d])";

	// Larger harnesses first: the implementer should be the one able to run commands and edit.
	static readonly Agent[] BuildOrder =
		[Agent.Codex, Agent.Claude, Agent.OpenCode, Agent.Kilo, Agent.Gemini, Agent.Antigravity];
	static readonly Agent[] ReadOrder =
		[Agent.Claude, Agent.Codex, Agent.Gemini, Agent.OpenCode, Agent.Kilo, Agent.Antigravity];

	// ---- pure passes -------------------------------------------------------

	static readonly string[] SmallKinds =
		["developer-bugfix", "docs-writer", "research-spike", "reviewer-code-review"];

	static readonly string[] CodeKinds =
		["developer-feature", "developer-bugfix", "developer-refactor", "prototype-mvp", "qa-automation", "uiux-implement-design"];

	static readonly Regex LightName = new(Edge + "(haiku|mini|flash|lite|nano|small)" + End, RegexOptions.IgnoreCase);
	static readonly Regex LightWords = new(@"\b(fast|fastest|affordable|easier|simpler|quick)\b", RegexOptions.IgnoreCase);
	static readonly Regex StrongWords = new(@"\b(complex|most capable|hardest|frontier)\b", RegexOptions.IgnoreCase);
	static readonly Regex OldModel = new(@"\b(legacy|previous generation|deprecated)\b", RegexOptions.IgnoreCase);
	static readonly Regex StrongName = new(Edge + "(opus|fable|max|ultra|pro)" + End, RegexOptions.IgnoreCase);

	/// <summary>
	/// The user-facing name of a model. Some agents only expose their marketing name (Antigravity:
	/// “Default”, “Gemini 3.5 Flash”, “Claude Opus 4.6”) and keep the routing name in the
	/// description (“gemini-no-media-sandbox-internal · …”); keep the readable part for the label.
	/// </summary>
	public static string RealName(AgentModel model)
	{
		// Only models with no id or the id "default" take the readable part of the description,
		// and only when it is 1 to 40 characters long; otherwise the label is kept.
		var routing = model.Id.Length == 0 || model.Id == "default";
		var readable = model.Description.Split('·')[0].Trim();
		return routing && readable.Length is > 0 and <= 40 ? readable : model.Label;
	}

	/// <summary>
	/// What kind of model this is, from names the agents use consistently across providers:
	/// the two-letter id is too vague (“ge” also says Gemini), so match the alias or family
	/// name and, after that, the wording of the description.
	/// </summary>
	public static ModelTier Tier(AgentModel model)
	{
		// Names are checked before descriptions, and light before strong, so "Gemini 3.5 Flash
		// Pro" ranks as light; description wording only decides when no name matches.
		var text = model.Id + " " + model.Label + " " + RealName(model);
		if (LightName.IsMatch(text))
		{
			return ModelTier.Light;
		}

		if (StrongName.IsMatch(text))
		{
			return ModelTier.Strong;
		}

		if (LightWords.IsMatch(model.Description))
		{
			return ModelTier.Light;
		}

		return StrongWords.IsMatch(model.Description) ? ModelTier.Strong : ModelTier.Standard;
	}

	public static string Size(WorkflowTemplate template, string task)
	{
		// Counts lines that start with "-", "*", "•", "1." or "1)" followed by text, so a pasted
		// checklist of eight items sizes the task as large on its own.
		var items = task.Split('\n').Count(line => Regex.IsMatch(line, @"^\s*([-*•]|\d+[.)])\s+\S"));
		if (template.Id == "prototype-mvp" || task.Length > 3000 || items >= 8)
		{
			return "large";
		}

		// Only prototype-mvp, more than 3000 characters or eight or more bullet or numbered lines
		// make a task large; small also needs one of the small kinds and under 1500 characters. A
		// 1600-character bugfix with three bullets is medium.
		return SmallKinds.Contains(template.Id) && task.Length < 1500 ? "small" : "medium";
	}

	sealed record Plan(
		ModelTier PlanTier, ModelTier BuildTier, ModelTier ReviewTier,
		string PlanEffort, string BuildEffort, string ReviewEffort,
		int Passes, int Loops, long Budget);

	/// <summary>The same depth the built-in loops use; the token budget scales with the task size.</summary>
	static readonly Dictionary<string, Plan> Plans = new()
	{
		["small"] = new Plan(ModelTier.Light, ModelTier.Standard, ModelTier.Light,
			"low", "medium", "low", 1, 1, 2_000_000),
		["medium"] = new Plan(ModelTier.Standard, ModelTier.Standard, ModelTier.Light,
			"medium", "medium", "medium", 2, 2, 4_000_000),
		["large"] = new Plan(ModelTier.Standard, ModelTier.Strong, ModelTier.Standard,
			"medium", "high", "medium", int.MaxValue, int.MaxValue, 6_000_000),
	};

	// ---- recommendation ----------------------------------------------------

	/// <param name="catalogs">The cached catalogue of every connected agent, keyed by agent.</param>
	/// <param name="tracker">A linked ClickUp task or GitHub issue, so the stages start from it.</param>
	/// <remarks>It returns the template with each agent's cheapest usable model already chosen, so the
	/// editor shows the final configuration instead of “defaults” the person has to guess.</remarks>
	public static RecommendedFlow Recommend(
		WorkflowTemplate template, string task, ProjectFacts facts, IReadOnlyCollection<Agent> connected,
		IReadOnlyDictionary<Agent, AgentModels> catalogs, TrackerLink? tracker = null)
	{
		var size = Size(template, task);
		var plan = Plans[size];
		var notes = new List<string>();

		var figma = ModelSuggest.FigmaLink(task);
		var figmaMissing = template.NeedsFigma && figma.Length == 0;
		// Without a Figma link the Figma role has nothing to read and the step itself blocks the
		// flow, so it is switched off here to keep the preview and the run under one rule.
		var stages = figmaMissing
			? template.Stages.Select(stage => stage with { FigmaUrl = stage.FigmaUrl == "{figma}" ? "" : stage.FigmaUrl, Model = "", Effort = "", ProfileId = null }).ToArray()
			: template.Apply(figma);
		// Freebuff is never used as a stage agent, even when connected.
		var usable = connected.Where(agent => agent != Agent.Freebuff).ToHashSet();
		var chosen = new Dictionary<string, string>();
		if (usable.Count == 0)
		{
			notes.Add("Connect an agent in Connections to run this flow.");
		}

		if (figmaMissing)
		{
			notes.Add("This flow needs a Figma link: paste it in Starter workflows.");
		}
		Agent? implemented = null;
		for (var index = 0; index < stages.Length; index++)
		{
			var stage = stages[index];
			// A design step always needs a Figma agent; a build and a review should be two
			// different pairs of eyes, so the review cannot stay on the agent that wrote the code.
			var withFigma = stage.FigmaUrl.Length > 0 || template.Stages[index].FigmaUrl == "{figma}";
			var agent = stage.Agent;
			if (withFigma)
			{
				if (!usable.Contains(agent))
				{
					notes.Add($"The Figma stage “{stage.Name}” needs {agent} connected.");
				}
			}
			else if (usable.Count > 0)
			{
				var order = stage.Role == StageRole.Implementation ? BuildOrder : ReadOrder;
				if (!usable.Contains(agent))
				{
					// Not reached with an empty set, since usable.Count is positive here and every
					// Agent in the orders is tried in turn.
					var substitute = order.First(usable.Contains);
					notes.Add($"{agent} is not connected; “{stage.Name}” uses {substitute}.");
					agent = substitute;
				}

				// Compares with the most recent implementation stage only; a review before any
				// build is never moved.
				if (stage.Role == StageRole.Review && implemented == agent)
				{
					// FirstOrDefault yields the enum's default when nothing fits, so the result is
					// checked again before it replaces the build agent.
					var other = order.FirstOrDefault(other => other != agent && usable.Contains(other));
					if (other != agent && usable.Contains(other))
					{
						agent = other;
					}
					else
					{
						notes.Add("Review runs on the same agent as the build; connect another agent for an independent review.");
					}
				}
			}

			var (tier, effort) = stage.Role switch
			{
				StageRole.Plan => (plan.PlanTier, plan.PlanEffort),
				StageRole.Review => (plan.ReviewTier, plan.ReviewEffort),
				_ => (plan.BuildTier, plan.BuildEffort),
			};
			var catalog = catalogs.TryGetValue(agent, out var loaded) ? loaded : null;
			var model = catalog is null ? null : Pick(catalog, tier);
			if (model is not null)
			{
				// Keyed by agent and model id so the same model id on two agents stays separate.
				chosen[$"{agent}|{model.Id}"] = RealName(model);
			}
			var picked = stage with
			{
				Agent = agent,
				Model = model?.Id ?? "",
				Effort = model?.Efforts?.Contains(effort) == true ? effort : "",
				AutoContinue = Math.Min(stage.AutoContinue, plan.Passes),
				FixLoops = Math.Min(stage.FixLoops, plan.Loops),
			};
			// The build is checked by running the project's own suite (the Verification gate): a step that
			// merely claims COMPLETE is not good enough for code, so every code-shaped flow carries the
			// right command and its exit code decides the result.
			if (stage.Role == StageRole.Implementation && picked.Verification.Length == 0 && CodeKinds.Contains(template.Id) && TestCommand(facts) is { } command)
			{
				picked = picked with { Verification = command };
				notes.Add($"“{picked.Name}” is checked with {command}.");
			}
			if (stage.Role == StageRole.Implementation)
			{
				implemented = picked.Agent;
			}
			// Notes are built from the finished stage so the verification command added just above
			// appears in the instructions.
			stages[index] = picked with { Instructions = WithNotes(picked, size, facts, tracker) };
		}

		var budget = plan.Passes == int.MaxValue ? "all automatic passes" : $"at most {plan.Passes} automatic pass{(plan.Passes == 1 ? "" : "es")}";
		// Inserted first so the size summary leads the notes; size is always one of the three
		// non-empty plan keys.
		notes.Insert(0, $"{char.ToUpperInvariant(size[0])}{size[1..]} task: {budget}, token budget about {plan.Budget / 1_000_000}M.");
		return new RecommendedFlow(template, stages, size, plan.Budget, [.. notes], figmaMissing, chosen);
	}

	/// <summary>
	/// Adds what applies to this task on top of the stage's own rules. Kept as a suffix so the
	/// skill’s address and the output contract stay at the start.
	/// </summary>
	static string WithNotes(Stage stage, string size, ProjectFacts facts, TrackerLink? tracker)
	{
		var notes = new List<string>();
		if (facts.Stack.Length > 0)
		{
			notes.Add("Project: " + string.Join(", ", facts.Stack) + (facts.HasWebUi == true ? ", with a web interface" : "") + ". Follow its existing conventions.");
		}
		if (tracker is { Key: { Length: > 0 } key })
		{
			notes.Add("Source: " + key + (tracker.Type.Length > 0 ? " (" + tracker.Type + ")" : "") + ". Mention it in your report.");
		}
		switch (stage.Role)
		{
			case StageRole.Plan when size == "small":
				notes.Add("Small task: plan at most 5 steps and read only the files it needs.");
				break;
			case StageRole.Implementation:
				if (stage.Verification.Length > 0)
				{
					notes.Add($"Run {stage.Verification} and make it pass before reporting COMPLETE.");
				}

				if (size == "small")
				{
					notes.Add("Keep the change minimal; do not refactor unrelated code.");
				}

				break;
			case StageRole.Review:
				if (size == "small")
				{
					notes.Add("Review only the changed files against the plan's checklist.");
				}
				else if (size == "large")
				{
					notes.Add("Check every REQUIRED item of the plan's checklist before PASS.");
				}

				break;
		}

		// With nothing to add the stage's instructions are returned unchanged, without an empty
		// notes header.
		return notes.Count == 0
			? stage.Instructions
			: stage.Instructions + "\n\nPELNOTRO notes for this task:\n" + string.Join("\n", notes.Select(note => "- " + note));
	}

	/// <summary>The cheapest model that fits the tier: fast checks, standard work, or the strongest where the plan asks for it.</summary>
	static AgentModel? Pick(AgentModels catalog, ModelTier tier)
	{
		if (catalog.Models.Length == 0)
		{
			return null;
		}

		var current = catalog.Models.Where(model => !OldModel.IsMatch(model.Description)).ToArray();
		// Outdated models are dropped only when some current ones remain, so a catalogue made only
		// of legacy models still yields a pick.
		if (current.Length > 0 && current.Length < catalog.Models.Length)
		{
			catalog = catalog with { Models = current };
		}

		// The baseline is the catalogue's default, else the model with no id, else the first; if
		// that one is not standard tier, the first standard model replaces it.
		var standard = catalog.Models.FirstOrDefault(model => model.IsDefault)
			?? catalog.Models.FirstOrDefault(model => model.Id.Length == 0)
			?? catalog.Models[0];
		var baseline = Tier(standard) == ModelTier.Standard
			? standard
			: catalog.Models.FirstOrDefault(model => Tier(model) == ModelTier.Standard) ?? standard;
		// A light or strong request with no model of that tier falls back to the baseline rather
		// than returning nothing.
		return tier == ModelTier.Standard ? baseline : catalog.Models.FirstOrDefault(model => Tier(model) == tier) ?? baseline;
	}

	/// <summary>The project’s own test command when the stack is one PELNOTRO knows the verification for.</summary>
	static string? TestCommand(ProjectFacts facts)
	{
		if (facts.HasTests != true)
		{
			return null;
		}

		var command =
			facts.Stack.Contains("laravel") ? "php artisan test"
			: facts.Stack.Contains("django") ? "python manage.py test"
			: facts.Stack.Contains("python") ? "pytest"
			: facts.Stack.Contains("dotnet") ? "dotnet test"
			: facts.Stack.Contains("node") ? "npm test"
			: null;

		// A command is returned only when Verification knows it; the first stack match wins, so
		// laravel outranks node in a mixed stack.
		return command is not null && Verification.Commands.ContainsKey(command) ? command : null;
	}
}
