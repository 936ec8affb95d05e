/*
 * Turns a stage's free-text report into three capped, de-duplicated lists of marker items, then
 * compares and describes them. Parse checks each line against one regex and files the captured
 * text under its marker kind. SameRemaining compares remaining work after normalising the text.
 * Describe renders a user-facing summary, using SplitBlocker to show each blocker's need and
 * action, and picks a closing hint from which lists are non-empty.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Pelnotro.Native;

/// Honest accounting of a stage's final output. Work the stage could not finish, a
/// required capability it lacks, and checks it ran in a degraded mode. Built from the
/// report markers in the stage's output.
public sealed record StageOutcome(string[] Remaining, string[] Blockers, string[] Unverified)
{
    /// <summary>
    /// Accepts an optional leading bullet (-, * or •) and optional backticks around the marker.
    /// Group 1 is the marker kind and group 2 the lazily matched text, so a trailing backtick and
    /// spaces are left out. For example, "- `PELNOTRO_BLOCKER: API key | set KEY`" yields BLOCKER
    /// and "API key | set KEY".
    /// </summary>
    private static readonly Regex Marker = new(
        @"^(?:[-*•]\s*)?`?(PELNOTRO_REMAINING|PELNOTRO_BLOCKER|PELNOTRO_UNVERIFIED):\s*(.+?)`?\s*$",
        RegexOptions.Compiled);
    private const int MaxItems = 25, MaxLength = 400;

    public static StageOutcome Empty { get; } = new([], [], []);

    public bool IsEmpty => Remaining.Length + Blockers.Length + Unverified.Length == 0;

    public static StageOutcome Parse(string report)
    {
        var remaining = new List<string>(); var blockers = new List<string>(); var unverified = new List<string>();
        foreach (var raw in report.Split('\n'))
        {
            // Trimming first also strips the '\r' left by CRLF input, so the anchored pattern
            // still matches.
            var match = Marker.Match(raw.Trim());
            if (!match.Success) continue;
            var text = match.Groups[2].Value.Trim();
            // Truncation runs before the duplicate check, so two items sharing their first 400
            // characters count as one.
            if (text.Length > MaxLength) text = text[..MaxLength] + "…";
            var target = match.Groups[1].Value switch { "PELNOTRO_REMAINING" => remaining, "PELNOTRO_BLOCKER" => blockers, _ => unverified };
            // Each list keeps at most 25 items, and later ones are dropped. Duplicates compare
            // case-insensitively, and the first spelling wins.
            if (target.Count < MaxItems && !target.Contains(text, StringComparer.OrdinalIgnoreCase))
                target.Add(text);
        }
        return new StageOutcome(remaining.ToArray(), blockers.ToArray(), unverified.ToArray());
    }

    /// True when both outcomes leave the same work, comparing normalised text so a
    /// second run that reworded an item is still recognised as stuck rather than moving.
    public bool SameRemaining(StageOutcome other) =>
        Remaining.Select(Normalize).Order(StringComparer.Ordinal)
            .SequenceEqual(other.Remaining.Select(Normalize).Order(StringComparer.Ordinal));

    /// <summary>
    /// Lowercases the text and turns each run of characters other than a-z and 0-9 into one space,
    /// so "Add Tests!" and "add  tests" both become "add tests".
    /// </summary>
    private static string Normalize(string value) => Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();

    /// `PELNOTRO_BLOCKER: <need> | <how to resolve>` — the pipe separates what is missing
    /// from the action that resolves it.
    public static (string Need, string Action) SplitBlocker(string blocker)
    {
        // Splits at the first pipe only, so "a | b | c" gives need "a" and action "b | c". With no
        // pipe, the action is empty.
        var parts = blocker.Split('|', 2, StringSplitOptions.TrimEntries);
        return (parts[0], parts.Length > 1 ? parts[1] : "");
    }

    public string Describe(int automaticPasses = 0)
    {
        var lines = new List<string>();
        if (Blockers.Length > 0)
        {
            lines.Add("Blocked: this needs something only you can provide. Nothing was re-run, so no further model tokens are being spent.");
            foreach (var blocker in Blockers)
            {
                var (need, action) = SplitBlocker(blocker);
                lines.Add($"• {need}" + (action.Length > 0 ? $"\n   To continue: {action}" : "\n   To continue: resolve this, then use Retry stage."));
            }
        }
        if (Remaining.Length > 0)
        {
            // automaticPasses counts the passes after the first, so a value of 2 prints "after 3
            // pass(es)".
            lines.Add(automaticPasses > 0 ? $"Outstanding implementation work after {automaticPasses + 1} pass(es):" : "Outstanding implementation work:");
            lines.AddRange(Remaining.Select(item => "• " + item));
        }
        if (Unverified.Length > 0)
        {
            lines.Add("Checks that could not be performed here:");
            lines.AddRange(Unverified.Select(item => "• " + item));
        }
        // The closing hint depends on the lists: remaining work with no blockers, only unverified
        // checks, or any blocker at all.
        if (Blockers.Length == 0 && Remaining.Length > 0) lines.Add("Retry stage resumes only these items. Completed work stays saved; or accept the limitations to continue to review.");
        else if (Blockers.Length == 0) lines.Add("Accept these limitations to continue; the reviewer will see them. Or enable the missing capability and retry.");
        else lines.Add("Or accept the limitations to continue to review with them recorded.");
        return string.Join("\n", lines);
    }
}
