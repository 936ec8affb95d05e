using System.Linq;
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

public static class WorkflowLog
{
    // The most log text any one prompt carries.
    public const int PromptBudget = 3000;
    /// <summary>
    /// Entry count past which Append evicts.
    /// </summary>
    public const int StoreLimit = 300;
    public const int EntryLimit = 400;
    public const int FactLimit = 240;
    public const int MaxFacts = 6;
    static readonly string[] Pinned = { "Note", "Blocker", "Open", "Finding", "Verdict", "Limit", "Loop" };
    static readonly Regex FactLine = new(@"^(?:[-*•]\s*)?PELNOTRO_LOG:\s*(.+?)\s*$", RegexOptions.Compiled);
    // A plain report lists its findings as numbered items opening with their
    // severity; a report that recorded nothing falls back on this.
    static readonly Regex FindingLine = new(
        @"^\s*(?:\d+[.)]|[-*])\s+\*{0,2}(High|Medium|Low)\b.*$", RegexOptions.Compiled);
    static readonly Regex MarkerLine = new(@"^\s*(?:[-*•]\s*)?`?PELNOTRO_[A-Z_]+:", RegexOptions.Compiled);
    // The plan travels inside the prompt, and saying where it is back invites
    // the asker to reread the file — the very round trip the plan exists to
    // avoid. A phrase that misses only needs another rule.
    static readonly Regex PlanFile = new(
        @"(?:/|~/)[^\s'""`)\]]*\.claude/plans/[^\s'""`)\]]+", RegexOptions.Compiled);

    public static string ScrubPlanFiles(string text) =>
        PlanFile.Replace(text, "(the plan, included in this prompt)");

    /// <summary>Collapse whitespace and cut whole words near the end.</summary>
    public static string Clip(string text, int limit)
    {
        text = Regex.Replace(ScrubPlanFiles(text).Replace("**", ""), @"\s+", " ").Trim();
        if (text.Length <= limit)
        {
            return text;
        }
        // Searching back from limit - 1 keeps the cut within limit characters before the ellipsis
        // is added.
        int cut = text.LastIndexOf(' ', limit - 1);
        // A space is used only if it falls past half the limit; otherwise the cut is mid-word at
        // the limit. With limit 10 and a last space at index 3, ten characters are kept.
        return text[..(cut > limit / 2 ? cut : limit)].TrimEnd() + "…";
    }

    /// <summary>The remember-this verdicts a worker recorded in a report.</summary>
    public static string[] ParseFacts(string report)
    {
        var facts = new List<string>();
        foreach (string raw in report.Split('\n'))
        {
            Match match = FactLine.Match(raw.Trim());
            if (!match.Success)
            {
                continue;
            }
            string text = match.Groups[1].Value.Trim();
            if (text.Length > FactLimit)
            {
                text = text[..FactLimit] + "…";
            }
            // Duplicates are checked after truncation, so two facts sharing their first 240
            // characters count as one; lines beyond MaxFacts are dropped.
            if (facts.Count < MaxFacts
                && !facts.Contains(text, StringComparer.OrdinalIgnoreCase))
            {
                facts.Add(text);
            }
        }
        return [.. facts];
    }

    /// <summary>
    /// What carries a finding forward when a report recorded none of its own:
    /// each item that opens with a severity, as it was reported.
    /// </summary>
    public static string[] FindingsDigest(string report)
    {
        var findings = new List<string>();
        foreach (string raw in report.Split('\n'))
        {
            // Only the first eight severity items are kept.
            if (FindingLine.IsMatch(raw) && findings.Count < 8)
            {
                string line = Regex.Replace(raw.Trim(), @"^(?:\d+[.)]|[-*])\s+", "");
                findings.Add(Clip(line, 260));
            }
        }
        return [.. findings];
    }

    /// <summary>
    /// Report text as a plain block, whatever its structure: headings lose
    /// their markup and marker lines their existence. Everything downstream
    /// works on this shape.
    /// </summary>
    public static string Digest(string report, int limit) => Clip(
        string.Join(" ", report.Split('\n')
            .Where(line => !MarkerLine.IsMatch(line))
            .Select(line => Regex.Replace(line, @"^\s*#+\s*", ""))),
        limit);

    /// <summary>
    /// A plan for the next prompt, keeping what decides and compacting what is
    /// still needed: the rationale that fills a plan cannot save
    /// implementation a buffer, but the acceptance checklist — being told when
    /// it is done, against what — is the one thing it cannot do without, so it
    /// is the last thing it gives up.
    /// </summary>
    public static string PlanDigest(string report, int limit)
    {
        report = ScrubPlanFiles(report);
        if (report.Length <= limit)
        {
            return report;
        }
        // Without a checklist, half the limit comes from each end; the result then runs a few
        // characters over the limit.
        int tail = report.IndexOf("Acceptance checklist", StringComparison.OrdinalIgnoreCase);
        if (tail < 0)
        {
            return report[..(limit / 2)] + "\n…\n" + report[^(limit / 2)..];
        }
        // The head is capped at 1500 characters however large the limit, so the checklist gets the
        // rest.
        string head = report[..Math.Min(1500, tail)].TrimEnd();
        string checklist = report[tail..];
        // Skipping the first 25 characters keeps the checklist's own heading from ending it at
        // once; the next heading after that does.
        Match later = Regex.Match(checklist[Math.Min(25, checklist.Length)..], @"\n#{1,6}\s");
        if (later.Success)
        {
            checklist = checklist[..(Math.Min(25, checklist.Length) + later.Index)];
        }
        // At least 500 characters of checklist survive even when that pushes the result over the
        // limit.
        int room = Math.Max(500, limit - head.Length - 5);
        string kept = checklist.Length <= room ? checklist : checklist[..room] + "…";
        return head + "\n…\n" + kept;
    }

    static string Line(LogEntry entry) => $"[{entry.Actor}] {entry.Kind}: {entry.Text}";

    /// <summary>
    /// The log text one prompt carries: the newest entries, then the
    /// conclusions behind them — a decision is worth more than the try-fail
    /// routine around it, and an old note still stands — under
    /// <paramref name="budget"/> overall, each entry either whole or left out.
    /// </summary>
    public static string Compose(LogEntry[] log, int budget)
    {
        if (log.Length == 0)
        {
            return "";
        }
        // Room is reserved for the omission header up front, since whether it prints is only known
        // after choosing.
        int room = budget - "(older routine entries omitted)".Length - 1;
        var chosen = new HashSet<int>();
        int used = 0;
        void Take(int index)
        {
            if (chosen.Contains(index))
            {
                return;
            }
            int size = Line(log[index]).Length + 1;
            if (used + size <= room)
            {
                chosen.Add(index);
                used += size;
            }
        }
        // Each pinned kind first claims up to its four newest entries, so a conclusion survives
        // even when recent routine entries would fill the budget.
        foreach (string kind in Pinned)
        {
            for (int scan = log.Length - 1, taken = 0; scan >= 0 && taken < 4; scan--)
            {
                if (log[scan].Kind == kind)
                {
                    Take(scan);
                    taken++;
                }
            }
        }
        // Leftover room then fills newest-first; an entry too big is skipped, not cut, and smaller
        // older ones may still fit.
        for (int scan = log.Length - 1; scan >= 0; scan--)
        {
            Take(scan);
        }
        var builder = new System.Text.StringBuilder();
        if (chosen.Count < log.Length)
        {
            builder.AppendLine("(older routine entries omitted)");
        }
        // Output follows log order, not the order in which entries were taken.
        foreach (int index in chosen.Order())
        {
            builder.AppendLine(Line(log[index]));
        }
        return builder.ToString().TrimEnd();
    }

    /// <summary>A log with the given kinds of entry removed.</summary>
    public static LogEntry[] Without(LogEntry[] log, params string[] kinds) =>
        [.. log.Where(entry => !kinds.Contains(entry.Kind))];

    /// <summary>
    /// <paramref name="log"/> with <paramref name="entry"/> added, unless the
    /// same kind of entry with the same text is already in it. A task re-run
    /// after a revision asks the same verdicts over, and each stage records
    /// its outcome again — the question is asked once, not once per envelope.
    /// </summary>
    public static LogEntry[] Append(LogEntry[] log, LogEntry entry, int limit = StoreLimit)
    {
        string text = Clip(entry.Text, EntryLimit);
        // The check compares the clipped text, so two reports differing only in whitespace, bold
        // markup or overflow past EntryLimit count as duplicates.
        if (text.Length == 0 || log.Any(item =>
            item.Kind == entry.Kind
            && string.Equals(item.Text, text, StringComparison.OrdinalIgnoreCase)))
        {
            return log;
        }
        // The stored entry carries the clipped text, matching what later duplicate checks compare
        // against.
        var merged = new List<LogEntry>(log) { entry with { Text = text } };
        while (merged.Count > limit)
        {
            // Drops the oldest entry of a kind not in Pinned, never the newcomer at the end; only
            // when every earlier entry is pinned does the oldest go regardless.
            int drop = merged.FindIndex(0, merged.Count - 1, item => !Pinned.Contains(item.Kind));
            merged.RemoveAt(drop < 0 ? 0 : drop);
        }
        return [.. merged];
    }
}
