/*
 * Compares two texts line by line and returns unified-diff hunks with added and removed counts,
 * and picks the reasoning efforts a backend catalogue allows for a model. Compute splits both
 * texts into lines, Edit finds a shortest edit script with Myers' greedy algorithm, and Hunks
 * groups the edits with three lines of context around each change. When no script of at most 1,500
 * edits exists, every old line is reported as removed and every new line as added. EffortSelection
 * matches efforts by exact ordinal id and can derive efforts for variant rows from sibling ids.
 */
namespace Pelnotro.Native;

/// <summary>Small line-diff engine for viewing file changes.</summary>
public static class LineDiff
{
    /// <summary>
    /// Kind is ' ' for an unchanged line, '-' for a removed line and '+' for an added line; Old and
    /// New are 1-based line numbers, and 0 marks the side where the line does not exist.
    /// </summary>
    readonly record struct Op(char Kind, int Old, int New, string Text);
    const int MaxEdits = 1_500, Context = 3;

    public static FileDiff Compute(string oldText, string newText)
    {
        var old = Split(oldText ?? "");
        var fresh = Split(newText ?? "");
        var ops = Edit(old, fresh);
        var added = ops.Count(op => op.Kind == '+');
        var removed = ops.Count(op => op.Kind == '-');
        return new FileDiff(Hunks(ops), added, removed, "");
    }

    /// <summary>Counts added and removed lines in the familiar unified-diff shape.</summary>
    public static (int Added, int Removed) Count(string oldText, string newText)
    {
        var diff = Compute(oldText, newText);
        return (diff.Added, diff.Removed);
    }

    /// <summary>
    /// Empty text is no lines, and a trailing newline does not add an empty last line; blank
    /// lines before it stay.
    /// </summary>
    static string[] Split(string text) => text.Length == 0
        ? []
        : text.Replace("\r\n", "\n") is var lines && lines.EndsWith('\n') ? lines[..^1].Split('\n') : lines.Split('\n');

    static List<Op> Edit(string[] a, string[] b)
    {
        var n = a.Length; var m = b.Length;
        // The v array is indexed by diagonal (x minus y) shifted by maxDistance and holds the
        // furthest old-line index reached on that diagonal.
        var maxDistance = Math.Min(n + m, MaxEdits);
        var trace = new List<int[]>();
        var v = new int[2 * maxDistance + 2];
        var solved = -1;
        for (var distance = 0; distance <= maxDistance && solved < 0; distance++)
        {
            // A snapshot is taken before each round so that backtracking can read the furthest
            // points the previous round left behind.
            trace.Add((int[])v.Clone());
            for (var slash = -distance; slash <= distance; slash += 2)
            {
                // Each diagonal is reached either by an insertion from diagonal k+1 or by a
                // deletion from diagonal k-1, whichever got further along the old text.
                var down = slash == -distance || (slash != distance && v[maxDistance + slash - 1] < v[maxDistance + slash + 1]);
                var x = down ? v[maxDistance + slash + 1] : v[maxDistance + slash - 1] + 1;
                var y = x - slash;
                // Equal lines are consumed diagonally at no cost.
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[maxDistance + slash] = x;
                if (x >= n && y >= m) { solved = distance; break; }
            }
        }
        var ops = new List<Op>();
        // The search stopped without reaching the end of both texts.
        if (solved < 0)
        {
            for (var i = 0; i < n; i++) ops.Add(new Op('-', i + 1, 0, a[i]));
            for (var j = 0; j < m; j++) ops.Add(new Op('+', 0, j + 1, b[j]));
            return ops;
        }
        // Backtracking runs from the end: each round recovers the diagonal it came from, emits its
        // run of equal lines, then emits the single insertion or deletion.
        var x0 = n; var y0 = m;
        for (var distance = solved; distance > 0; distance--)
        {
            var v0 = trace[distance];
            var slash = x0 - y0;
            var down = slash == -distance || (slash != distance && v0[maxDistance + slash - 1] < v0[maxDistance + slash + 1]);
            var previousSlash = down ? slash + 1 : slash - 1;
            var previousX = v0[maxDistance + previousSlash];
            var previousY = previousX - previousSlash;
            while (x0 > previousX && y0 > previousY)
            {
                x0--; y0--;
                ops.Add(new Op(' ', x0 + 1, y0 + 1, a[x0]));
            }
            if (x0 == previousX)
            {
                y0--;
                ops.Add(new Op('+', 0, y0 + 1, b[y0]));
            }
            else
            {
                x0--;
                ops.Add(new Op('-', x0 + 1, 0, a[x0]));
            }
        }
        // These are the equal lines matched at distance 0, before the first edit.
        while (x0 > 0 && y0 > 0) { x0--; y0--; ops.Add(new Op(' ', x0 + 1, y0 + 1, a[x0])); }
        // Ops were collected from the end backwards.
        ops.Reverse();
        return ops;
    }

    static DiffLine[] Hunks(List<Op> ops)
    {
        var visible = new bool[ops.Count];
        // Each change marks itself and the three ops on either side, so nearby changes merge into
        // one hunk.
        for (var i = 0; i < ops.Count; i++) if (ops[i].Kind != ' ')
            for (var j = Math.Max(0, i - Context); j <= Math.Min(ops.Count - 1, i + Context); j++) visible[j] = true;
        var lines = new List<DiffLine>();
        for (var i = 0; i < ops.Count; i++)
        {
            if (!visible[i]) continue;
            if (i == 0 || !visible[i - 1])
            {
                var end = i; while (end < ops.Count && visible[end]) end++;
                var run = ops.Skip(i).Take(end - i).ToArray();
                // When no op in the run has an old line, FirstOrDefault yields a default Op whose
                // Old is 0, which the header then clamps to 1.
                var oldStart = run.FirstOrDefault(op => op.Old > 0).Old;
                var newStart = run.FirstOrDefault(op => op.New > 0).New;
                // Old count is context plus removed, new count is context plus added; for example,
                // three context, one '-', one '+', three context gives -s,7 +s,7.
                lines.Add(new DiffLine('@', 0, 0, $"@@ -{Math.Max(oldStart, 1)},{run.Count(op => op.Kind != '+')} +{Math.Max(newStart, 1)},{run.Count(op => op.Kind != '-')} @@"));
            }
            lines.Add(new DiffLine(ops[i].Kind, ops[i].Old, ops[i].New, ops[i].Text));
        }
        return [.. lines];
    }
}

/// <summary>Keeps per-model effort chips aligned with the catalogue each backend reports.</summary>
public static class EffortSelection
{
    static readonly string[] Known =
        ["none", "minimal", "low", "medium", "high", "xhigh", "max", "ultra"];

    public static bool Valid(string value) => Known.Contains(value, StringComparer.Ordinal);

    public static string[] For(AgentModels catalog, string model)
    {
        // With no model chosen, a row with an empty id wins, otherwise the row flagged as default.
        var selected = model.Length == 0
            ? catalog.Models.FirstOrDefault(item => item.Id.Length == 0)
              ?? catalog.Models.FirstOrDefault(item => item.IsDefault)
            : catalog.Models.FirstOrDefault(item => item.Id == model);
        // An unknown model or missing row yields no efforts.
        return selected?.Efforts ?? [];
    }

    /// <summary>Antigravity currently has no separate reasoning-level catalogue.</summary>
    public static string[] AntigravityLevels(string id) => [];

    /// <summary>
    /// Some runners report reasoning as variants of one logical model. Preserve an explicit
    /// variant row and discover its accepted efforts from sibling rows with a shared prefix.
    /// </summary>
    public static AgentModels ExpandAntigravity(AgentModels catalog)
    {
        var models = catalog.Models.Select(item =>
        {
            // For "m-pro-high", the last segment "high" is a known effort, so the root is "m-pro",
            // and siblings "m-pro-low" and "m-pro-high" give ["low", "high"] in catalogue order.
            var last = item.Id.Split('-')[^1];
            var root = Valid(last) ? item.Id[..^(last.Length + 1)] : item.Id;
            var efforts = catalog.Models
                .Where(candidate => candidate.Id.StartsWith(root + "-", StringComparison.Ordinal))
                .Select(candidate => candidate.Id[(root.Length + 1)..])
                .Where(Valid)
                .Distinct()
                .ToArray();
            return item with { Efforts = efforts };
        }).ToArray();
        // Only the model rows are replaced; the rest of the catalogue is kept.
        return catalog with { Models = models };
    }
}
