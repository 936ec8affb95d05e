/*
 * Rebuilds the run dashboard for the selected run, or for the editable stage list when no run is
 * selected, so the same layout also previews a workflow before it starts. Rendering flows top to
 * bottom: preflight login chips, a horizontal stage spine, one card per stage, an attention card
 * for a stalled stage, a merged file-change summary and a details expander. The header status pill
 * is refreshed separately from the same selected run. A screenshot mode driven by environment
 * variables renders the window to a PNG once after it opens, then closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Pelnotro.Native;
using System.Linq;
using ControlNs = Avalonia.Controls;
using Path = System.IO.Path;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Discards and recreates every child of runView on each call, so it is cheap to call again
    /// after any state change. The stage index i is shared by the spine, the cards and StageState.
    /// </summary>
    private void RenderRunView()
    {
        // Without a session or a built attention card nothing is cleared or drawn, and the
        // previous content stays on screen.
        if (currentSession == null || attentionCard == null) return;
        // A selected run shows its own stage snapshot; otherwise a copy of the live stage list is
        // shown.
        var r = SelectedRun(); var display = r?.Stages ?? stages.ToArray();
        runView.Children.Clear();
        WrapPanel pRow = new() { VerticalAlignment = VerticalAlignment.Center };
        // Distinct gives one chip per agent even when several stages use the same agent.
        foreach (Agent ag in display.Select(s => s.Agent).Distinct())
        {
            // Agents with no preflight entry get a neutral "Not checked" state instead of failing
            // the lookup.
            var (glyph, label, color) = preflight.TryGetValue(ag, out var t) ? t : ("○", "Not checked", "#91A0AF");
            var accountStack = Stack(2, Text(ag + " login", 12, Brushes.White), Text(glyph + " " + label, 11, Brush.Parse(color)));
            var chip = Row(AgentMark(ag, 28), accountStack);
            accountStack.Margin = new Thickness(8, 0, 0, 0);
            chip.Margin = new Thickness(0, 0, 26, 0);
            pRow.Children.Add(chip);
        }
        // The columns hold the icon, the description, the chip row (which takes the free width)
        // and the retry button.
        Grid healthLine = new(); healthLine.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"); healthLine.ColumnSpacing = 14;
        var healthIcon = LineIcon("M12 3l7 3v5c0 4.5-3 8-7 10-4-2-7-5.5-7-10V6l7-3zM9 12l2 2 4-4", Green, 34);
        var details = Stack(2, Text("Preflight Checks", 14, Brushes.White), Text("Verify agent access and environment\nbefore running the workflow.", 11, Muted));
        details.VerticalAlignment = VerticalAlignment.Center;
        healthLine.Children.Add(healthIcon);
        Grid.SetColumn(details, 1); healthLine.Children.Add(details);
        Grid.SetColumn(pRow, 2); healthLine.Children.Add(pRow);
        // The retry button is disabled while a preflight check is in progress, so two refreshes
        // cannot overlap.
        var retry = Button("↻  Retry Preflight", () => RefreshPreflightAsync(true)); retry.IsEnabled = !preflightBusy;
        Grid.SetColumn(retry, 3); healthLine.Children.Add(retry);
        runView.Children.Add(Frame(healthLine));

        // Stage spine
        Avalonia.Controls.Grid spine = new();
        spine.Margin = new Thickness(6, 2);
        // Nodes sit in the Auto columns and connectors in the star columns between them. Three
        // stages give "Auto,*,Auto,*,Auto", with nodes in columns 0, 2 and 4 and connectors in 1
        // and 3.
        List<string> cols = new(); for (int i = 0; i < display.Length; i++) { if (i > 0) cols.Add("*"); cols.Add("Auto"); }
        spine.ColumnDefinitions = new ColumnDefinitions(string.Join(",", cols));
        for (int i = 0; i < display.Length; i++)
        {
            var st = display[i]; var index = i;
            var (label, color) = StageState(r, i);
            // A completed run highlights no stage, even though StageIndex still points at one.
            bool isCurrent = r?.StageIndex == i && r.Status != RunStatus.Completed;
            if (i > 0)
            {
                // A connector turns green when its index is at most the completed count. With 2
                // stages done, the connectors at i=1 and i=2 are green, and the one leading into
                // the current third stage is included.
                var line = new Border { Height = 2, Margin = new Thickness(6, 14, 6, 0), VerticalAlignment = VerticalAlignment.Top, Background = (i <= (r?.Completed.Length ?? 0)) ? Green : Brush.Parse("#2C3B4A") };
                Grid.SetColumn(line, i * 2 - 1); spine.Children.Add(line);
            }
            var inner = Stack(2, Text($"{i + 1}. {st.Name}", 13, Brushes.White),
                Text(st.Model.Length > 0 ? st.Model : st.Agent.ToString(), 11, Muted), Pill(label, color, 10));
            var node = new Border { Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), BorderBrush = isCurrent ? Accent : Brushes.Transparent, Background = isCurrent ? new SolidColorBrush(Color.Parse("#D8AE74"), 0.1) : Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
            // The circle shows the status glyph when one exists for the label, and falls back to
            // the 1-based stage number.
            node.Child = Row(Circle(Glyph(label)?.Length > 0 ? Glyph(label)! : (i + 1).ToString(), color, 28, isCurrent), inner);
            ((WrapPanel)((Decorator)node).Child!).Children[1].Margin = new Thickness(8, 0, 0, 0);
            // A run snapshot can have more stages than the live list, so selection is guarded by
            // the live count.
            node.PointerPressed += (_, _) => { if (index < stages.Count) stageList.SelectedIndex = index; if (!inspectorHost.IsVisible) Navigate("Workflows"); };
            Grid.SetColumn(node, i * 2); spine.Children.Add(node);
        }
        runView.Children.Add(spine);

        // The metadata row is reused across renders and is shown only when a run is selected.
        if (r != null) runView.Children.Add(metaRow!);

        // The empty-state hint appears only when nothing has run yet but stages exist to run.
        if (r == null && stages.Count > 0)
        {
            Grid empty = new(); empty.ColumnDefinitions = new ColumnDefinitions("Auto,*"); empty.ColumnSpacing = 14;
            empty.Children.Add(LineIcon(UiIcons["bolt"], Accent, 24));
            var emptyCopy = Stack(2, Text("Ready to run", 15, Accent), Text("Describe the task below and press Run workflow. Each stage reports here as it runs.", 13, Muted));
            Grid.SetColumn(emptyCopy, 1);
            empty.Children.Add(emptyCopy);
            runView.Children.Add(Frame(empty));
        }

        for (int i = 0; i < display.Length; i++)
        {
            var st = display[i]; var (label, color) = StageState(r, i);
            // Finished stages take their stored result and the active stage takes Current. Stages
            // after the active one have no result.
            var result = r == null ? null : i < r.Completed.Length ? r.Completed[i] : r.StageIndex == i ? r.Current : null;
            var account = store.ReadProfiles().FirstOrDefault(p => p.Agent == st.Agent && p.Id == st.ProfileId)?.Name;
            bool running = label == "Running";
            // A running stage shows live progress text, then the last activity message, then
            // "Starting…". Other stages show a trimmed report (220 characters) if they finished,
            // or their instructions (160 characters).
            string excerpt = running ? (r!.Progress.Length > 0 ? r.Progress : r.Activities.LastOrDefault()?.Message.Replace('\n', ' ') ?? "Starting…")
                : result != null ? PreviewExcerpt(result.Report.Replace('\n', ' ').Trim(), 220) : PreviewExcerpt(st.Instructions.Replace('\n', ' ').Trim(), 160);
            if (excerpt.Length == 0) excerpt = "Waiting for this stage.";
            var title = Row(Text($"Stage {i + 1} — {st.Name}", 14, Brushes.White), Text($"({st.Agent}{(account == null ? "" : " · " + account)})", 12, Muted), Pill(label, color, 11));
            StackPanel inner = Stack(6, title, Text(excerpt, 12, Muted));
            ((TextBlock)inner.Children[1]).TextWrapping = TextWrapping.Wrap;
            ((TextBlock)inner.Children[1]).MaxLines = running ? 2 : 3;
            if (running)
            {
                // Progress text such as "3 / 10" fills the bar to 30%. Without a match the bar is
                // indeterminate. A total of 0 leaves the bar determinate at 0.
                var m = System.Text.RegularExpressions.Regex.Match(r!.Progress, @"(\d+)\s*/\s*(\d+)");
                ProgressBar bar = new() { Height = 6, Maximum = 100, IsIndeterminate = !m.Success };
                if (m.Success) { int total = int.Parse(m.Groups[2].Value); if (total > 0) bar.Value = 100.0 * int.Parse(m.Groups[1].Value) / total; }
                inner.Children.Add(bar);
            }
            if (result != null)
            {
                string richReport = result.Report + (result.Diagnostics.Length > 0 ? "\n\n" + result.Diagnostics : "");
                // The full report goes into an expander only when the excerpt cannot hold it, or
                // when there are changes or diagnostics. Text beyond 6000 characters is cut.
                if (result.Report.Length > 260 || result.Changes.Length > 0 || result.Diagnostics.Length > 0)
                    inner.Children.Add(new Expander
                    {
                        Header = result.Changes.Length > 0 ? $"Report · {result.Changes.Length} file change(s)" : "Report",
                        Content = new SelectableTextBlock { Text = richReport.Length > 6000 ? richReport[..6000] + "\n…" : richReport, TextWrapping = TextWrapping.Wrap, FontSize = 12 }
                    });
            }
            Grid card = new(); card.ColumnDefinitions = new ColumnDefinitions("Auto,*"); card.ColumnSpacing = 14;
            card.Children.Add(Circle(Glyph(label)?.Length > 0 ? Glyph(label)! : "", color, 26, running));
            Grid.SetColumn(inner, 1); card.Children.Add(inner);
            var cardFrame = Frame(card); if (running) cardFrame.BorderBrush = Accent;
            runView.Children.Add(cardFrame);

            // The attention card is attached under the stage where the run stopped, and only for
            // the stopped, failed or interrupted statuses.
            if (r?.StageIndex == i && (r.Status is RunStatus.NeedsAttention or RunStatus.Failed or RunStatus.Interrupted))
            {
                bool blocked = r.Recovery == Recovery.BlockedUser;
                (recoveryPanel!.Parent as Panel)?.Children.Remove(recoveryPanel);
                attentionCard!.Child = null;
                var attentionBody = Stack(8,
                    Row(LineIcon("M12 8v5M12 16.5v.5M10.3 4.2L2.7 17.5A2 2 0 0 0 4.4 20.5h15.2a2 2 0 0 0 1.7-3L13.7 4.2a2 2 0 0 0-3.4 0z", Red, 20), Text(blocked ? "Blocked — needs something only you can provide" : r.Status == RunStatus.Interrupted ? "Interrupted — resume when ready" : "Needs attention before continuing", 14, Red)),
                    Text(PreviewExcerpt(r.Detail.Trim(), 520), 12, Brushes.White),
                    recoveryPanel!);
                attentionCard.Child = attentionBody;
                runView.Children.Add(attentionCard);
            }
        }

        // Diff summary of files changed so far
        var allChanges = r == null ? Array.Empty<FileChange>() : r.Completed.Append(r.Current).OfType<StageResult>().SelectMany(s => s.Changes).GroupBy(c => c.Path).Select(g => g.Last()).ToArray();
        if (allChanges.Length > 0)
        {
            StackPanel diffList = Stack(4);
            foreach (var c in allChanges.Take(40))
            {
                Grid row = new(); row.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"); row.ColumnSpacing = 10;
                var kind = c.Kind.ToLowerInvariant();
                // The colour is picked from the kind's prefix: add, new or creat give green, del
                // or rem give red, and anything else is amber.
                row.Children.Add(Pill(c.Kind, kind.StartsWith("add") || kind.StartsWith("new") || kind.StartsWith("creat") ? Green : kind.StartsWith("del") || kind.StartsWith("rem") ? Red : Amber, 10));
                var path = Text(c.Path, 12, Brushes.White); path.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(path, 1); row.Children.Add(path);
                // A zero count becomes an empty 1-pt text, so the row still has two children.
                var num = Row(c.Added > 0 ? Text("+" + c.Added, 12, Green) : Text("", 1, null), c.Removed > 0 ? Text("−" + c.Removed, 12, Red) : Text("", 1, null));
                Grid.SetColumn(num, 2); row.Children.Add(num);
                diffList.Children.Add(row);
            }
            // Only the first 40 files are listed. The remainder is reported as a count, and the
            // totals in the header still cover all files.
            if (allChanges.Length > 40) diffList.Children.Add(Text($"… and {allChanges.Length - 40} more. Open file review to see all.", 11, Muted));
            diffList.Children.Add(Row(Button("Open file review", ReviewFilesAsync), Button("Full diff view", () => { Navigate("Code changes"); return Task.CompletedTask; })));
            runView.Children.Add(Frame(new Expander { IsExpanded = true, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Header = Row(LineIcon("M8 7l-5 5 5 5M16 7l5 5-5 5M14 4l-4 16", Accent, 18), Text("Code changes", 14, Brushes.White), Pill($"{allChanges.Length} files changed", Muted, 11), Text("+" + allChanges.Sum(c => c.Added), 12, Green), Text("−" + allChanges.Sum(c => c.Removed), 12, Red)), Content = diffList }));
        }

        // The shared details expander is always appended last, below the stage cards and the diff
        // summary.
        runView.Children.Add(detailsExpander!);
    }

    /// <summary>
    /// Reflects the selected run's status in the header pill and shows the project folder name as a
    /// breadcrumb.
    /// </summary>
    private void UpdateHeaderState()
    {
        var r = SelectedRun();
        // A null run falls through to the default arm and shows "Ready".
        var (label, brush) = r?.Status switch
        {
            RunStatus.Running => ($"Running (Stage {r.StageIndex + 1})", Accent),
            RunStatus.NeedsAttention or RunStatus.Failed => ("Needs Attention", Amber),
            RunStatus.Interrupted => ("Interrupted", Amber),
            RunStatus.Completed => ("Completed", Green),
            RunStatus.Cancelled => ("Stopped", Muted),
            _ => ("Ready", Green)
        };
        globalStatus.Text = label;
        globalStatus.Foreground = brush;
        // The cast requires every brush above to be a solid colour brush. Its colour is reused at
        // 14% opacity for the fill and 50% for the border.
        var color = ((ISolidColorBrush)brush).Color;
        statusPill.Background = new SolidColorBrush(color, .14);
        statusPill.BorderBrush = new SolidColorBrush(color, .5);
        // Trailing separators are trimmed first, so "C:\src\app\" yields "app" rather than an
        // empty name.
        crumbProject.Text = string.IsNullOrWhiteSpace(project.Text) ? "" : Path.GetFileName(project.Text.TrimEnd('/', '\\'));
    }

    /// <summary>
    /// Screenshot mode runs only when PELNOTRO_SCREENSHOT names an output file. The optional scroll
    /// and page variables adjust the view before capture.
    /// </summary>
    private void ScheduleScreenshot()
    {
        var target = Environment.GetEnvironmentVariable("PELNOTRO_SCREENSHOT"); if (string.IsNullOrEmpty(target)) return;
        Opened += (_, _) =>
        {
            double scrollAt = 0; var scroll = Environment.GetEnvironmentVariable("PELNOTRO_SCREENSHOT_SCROLL");
            // Navigation runs at 2 s, scrolling at 4 s and capture at 6 s, so content can lay out
            // before the render.
            if (double.TryParse(scroll, out scrollAt)) DispatcherTimer.RunOnce(() => runScroll!.Offset = new Vector(0, scrollAt), TimeSpan.FromSeconds(4));
            var page = Environment.GetEnvironmentVariable("PELNOTRO_SCREENSHOT_PAGE");
            if (page is { Length: > 0 }) DispatcherTimer.RunOnce(() => Navigate(page), TimeSpan.FromSeconds(2));

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += (_, _) =>
            {
                // The timer is stopped first so that only one capture happens.
                timer.Stop();
                // The bitmap uses the window's DIP bounds at 96 DPI. Close runs in finally, so the
                // window exits even if rendering or writing the file throws.
                try { using var bmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height), new Vector(96, 96)); bmp.Render(this); using var stream = File.Create(target); bmp.Save(stream, new PngBitmapEncoderOptions()); }
                finally { Close(); }
            };
            timer.Start();
        };
    }
}
