/*
 * Renders the selected run's log as coloured entry cards and lets the user append notes between
 * stages. RefreshLog rebuilds the rows only when a key changes. The key is built from the run id,
 * entry count, last entry text, status and input tokens. RefreshLog also keeps the view at the
 * bottom if the reader was already near it. BuildLogTab wires the note box and button to
 * AddNoteAsync, which stores the note through the engine and passes the updated run to UpdateRun.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

/// <summary>The Log tab: the run's shared, append-only record.</summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// For example, 950 gives "950", 12345 gives "12k", and 2,340,000 gives "2.3M". Because the k
    /// branch covers everything below one million, 999,999 shows as "1000k".
    /// </summary>
    private static string FormatTokens(long value)
        => value < 1000 ? value.ToString() : value < 1_000_000 ? $"{value / 1000.0:0}k" : $"{value / 1_000_000.0:0.0}M";

    /// <summary>
    /// Distinct colours per entry kind, so stages, decisions, blockers and findings are
    /// distinguishable at a glance. Colour is always paired with the kind's text, so it never
    /// carries meaning on its own.
    /// </summary>
    private static IBrush KindBrush(string kind) => kind switch
    {
        "Note" or "Limit" => Brush.Parse("#D8AE74"),
        "Fact" => Brush.Parse("#75ABDC"),
        "Done" => Brush.Parse("#7FCF9A"),
        "Open" or "Check" or "Blocker" => Brush.Parse("#ED8D8E"),
        "Verdict" or "Finding" => Brush.Parse("#E3C26B"),
        _ => Brush.Parse("#91A0AF")
    };

    /// <summary>
    /// Lays out the shared fields logHint, logScroll, logRows, logNote and addNoteButton, which
    /// RefreshLog updates later.
    /// </summary>
    private Control BuildLogTab()
    {
        logScroll.Content = logRows;
        logNote.TextWrapping = TextWrapping.Wrap;
        addNoteButton.Click += async (_, _) => await GuardAsync(AddNoteAsync);
        // Enter submits only while the button is enabled, so it follows the same rule as clicking.
        // The key is marked handled so nothing else reacts to it.
        logNote.KeyDown += async (_, args) =>
        {
            if (args.Key == Key.Enter && addNoteButton.IsEnabled)
            {
                args.Handled = true;
                await GuardAsync(AddNoteAsync);
            }
        };

        var entry = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        entry.Children.Add(logNote);
        Grid.SetColumn(addNoteButton, 1);
        entry.Children.Add(addNoteButton);

        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 6,
            Margin = new Thickness(0, 8, 0, 0)
        };
        panel.Children.Add(logHint);
        Grid.SetRow(logScroll, 1);
        panel.Children.Add(logScroll);
        Grid.SetRow(entry, 2);
        panel.Children.Add(entry);

        ToolTip.SetTip(logHint, "Notes are saved with the run and included in every later stage. Stages receive a capped digest of this log, not full copies of earlier reports.");
        return panel;
    }

    private async Task AddNoteAsync()
    {
        var run = SelectedRun();
        // Whitespace-only input is ignored, and the box keeps its text.
        if (run is null || string.IsNullOrWhiteSpace(logNote.Text))
            return;
        var updated = engine.AddNote(run, logNote.Text);
        logNote.Text = "";
        UpdateRun(updated);
        // There is no asynchronous work here. The await only gives the method the Task shape that
        // is passed to GuardAsync.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Re-render the Log tab. The key keeps it from clearing and rebuilding when nothing changed,
    /// and the view keeps following the tail only while the reader has not scrolled away.
    /// </summary>
    private void RefreshLog()
    {
        var run = SelectedRun();
        // For example, a new entry, a status change or a new input token count changes the key. A
        // change only to output tokens, or to the text of an earlier entry, does not.
        var key = run is null
            ? ""
            : $"{run.Id}|{run.Log.Length}|{run.Log.LastOrDefault()?.Text}|{run.Status}|{run.InputTokens}";
        if (key == logKey)
            return;
        logKey = key;
        // This is measured before the rows are cleared. Being within 80 pixels of the bottom
        // counts as following the tail.
        var keepTail = logScroll.Extent.Height - logScroll.Viewport.Height - logScroll.Offset.Y < 80;
        logRows.Children.Clear();
        // Notes are allowed only when a run is selected and neither that run nor the chat is
        // running. The tooltip explains why the button is disabled.
        addNoteButton.IsEnabled = run is not null && run.Status != RunStatus.Running && !SessionIsRunning();
        logNote.IsEnabled = run is not null;
        ToolTip.SetTip(addNoteButton, addNoteButton.IsEnabled ? null : "Notes can be added between stages, when the workflow is not running.");

        if (run is null || run.Log.Length == 0)
        {
            logHint.Text = "The shared log fills as stages run: decisions, verified facts, open items, findings and your notes.";
            return;
        }

        // Estimates tokens at four characters each from the digest composed with 3000. For
        // example, a 12,000-character digest shows as about 3,000 tokens.
        var promptCost = WorkflowLog.Compose(run.Log, 3000).Length;
        logHint.Text =
            $"{run.Log.Length} entries · each stage prompt carries about {promptCost / 4:N0} tokens of this log · " +
            $"reported usage so far: {FormatTokens(run.InputTokens)} in / {FormatTokens(run.OutputTokens)} out";

        foreach (var entry in run.Log)
        {
            var brush = KindBrush(entry.Kind);
            logRows.Children.Add(new Border
            {
                Padding = new Thickness(10, 7),
                Background = Brush.Parse("#141F2A"),
                CornerRadius = new CornerRadius(6),
                BorderBrush = brush,
                BorderThickness = new Thickness(3, 0, 0, 0),
                Child = Stack(
                    2,
                    new TextBlock
                    {
                        Text = $"{entry.Time.ToLocalTime():HH:mm}  ·  {entry.Actor}  ·  {entry.Kind}",
                        FontSize = 11,
                        Foreground = brush
                    },
                    new TextBlock { Text = entry.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap })
            });
        }

        // The scroll is posted at Background priority so it runs after the new rows are laid out
        // and the extent includes them.
        if (keepTail)
            Dispatcher.UIThread.Post(() => logScroll.ScrollToEnd(), DispatcherPriority.Background);
    }
}
