/*
 * Builds two modal dialogs opened from the main window. The first posts a comment, a status change
 * or both to the tracker item linked to the current chat. It prefills the comment from the newest
 * run in that chat and loads the available status changes only once the dialog has opened. The
 * second lists the open items of a paused review run and, if the user confirms, executes that run
 * again with acceptLimitations set. HasOpenItems is the check that decides whether the second
 * dialog is shown at all.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow
{
    private async Task UpdateLinkedItemAsync()
    {
        // Returns without showing anything when no chat is current or the chat has no linked
        // tracker item.
        var link = currentSession?.Tracker;
        if (link is null)
            return;

        var client = engine.Trackers.Client(engine.Trackers.Find(link.Connection));
        // Takes the newest run by Created among the runs of this chat. It is null when the chat
        // has none, and then the comment starts empty.
        var latest = runs.Where(run => run.SessionId == currentSession.Id).OrderByDescending(run => run.Created).FirstOrDefault();
        var dialog = new Window { Title = $"Update {link.Key}", Width = 760, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };

        var comment = MultiLine(300, "Comment to post (leave empty to only change the status)");
        comment.Text = latest is null ? "" : Trackers.RunSummary(latest);
        comment.MaxLength = 16000;

        // The list starts with one MoveChoice wrapping null, the no-status-change entry, so an
        // item is selected before the real moves arrive.
        var moves = new ComboBox
        {
            ItemsSource = new[] { new MoveChoice(null!) },
            SelectedIndex = 0,
            MinWidth = 280
        };
        var status = Text("Loading available status changes…", 12, Muted);

        // Moves are fetched when the dialog opens, so the window appears at once. Cancellation
        // through windowLifetime is swallowed, and an InvalidOperationException message is shown
        // in the status line.
        dialog.Opened += async (_, _) =>
        {
            try
            {
                var all = await client.MovesAsync(link.Key, windowLifetime.Token);
                // Keeps the null entry first and selects it again, so the default stays comment
                // only.
                moves.ItemsSource = new[] { new MoveChoice(null!) }.Concat(all.Select(move => new MoveChoice(move))).ToArray();
                moves.SelectedIndex = 0;
                status.Text = latest is null
                    ? "No run in this chat yet."
                    : $"Prefilled with the summary of the latest run ({latest.Status}). Edit it before posting.";
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException error) { status.Text = error.Message; }
        };

        var post = new Button { Content = "Post to " + link.Key };
        post.Classes.Add("primary");
        post.Click += async (_, _) =>
        {
            var text = (comment.Text ?? "").Trim();
            var move = (moves.SelectedItem as MoveChoice)?.Move;
            // For example, an empty or whitespace-only comment with the null entry selected leaves
            // nothing to send, so the handler stops with a hint.
            if (text.Length == 0 && move is null)
            {
                status.Text = "Write a comment or choose a status change.";
                return;
            }

            // Disabling the button blocks a second post while the calls run. It is enabled again
            // only on failure, because success closes the dialog.
            post.IsEnabled = false;
            status.Text = "Posting…";
            try
            {
                // The comment is sent first and the move second, and each step is skipped when it
                // was not requested.
                if (text.Length > 0)
                    await client.CommentAsync(link.Key, text, windowLifetime.Token);
                if (move is not null)
                    await client.MoveAsync(link.Key, move.Id, windowLifetime.Token);
                dialog.Close(true);
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException error)
            {
                status.Text = error.Message;
                post.IsEnabled = true;
            }
        };

        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => dialog.Close(false);
        var body = Stack(
            10,
            Text(link.Key + " · " + link.Title, 16, Accent),
            Text("Comment", 12, Muted), comment,
            Text("Status", 12, Muted), moves,
            status,
            Row(post, cancel));
        body.Margin = new Thickness(16);
        dialog.Content = new ScrollViewer
        {
            Content = body
        };

        // ShowDialog yields true only through Close(true) after a successful post. Cancel yields
        // false.
        if (await dialog.ShowDialog<bool>(this))
            notice.Text = "Updated " + link.Key + ".";
    }

    /// <summary>
    /// True only for a retryable run with a non-empty outcome, stopped by Pause or BudgetLimit,
    /// whose current stage has the Review role.
    /// </summary>
    private static bool HasOpenItems(WorkflowRun? run)
        => run is not null
           && run.CanRetry
           && run.Outcome is { IsEmpty: false }
           && run.Recovery is Recovery.Pause or Recovery.BudgetLimit
           && run.Stages[run.StageIndex].Role == StageRole.Review;

    private async Task AcceptLimitationsAsync()
    {
        // Does nothing while the chat is running, when no run is selected, or when the selected
        // run has no open items.
        if (SessionIsRunning() || SelectedRun() is not { } run || !HasOpenItems(run))
            return;

        var outcome = run.Outcome!;
        // Labels each item by the list it came from, in this order: blockers, remaining work as
        // "Not built", then unverified items.
        var items = outcome.Blockers.Select(item => $"Blocked · {item}")
            .Concat(outcome.Remaining.Select(item => $"Not built · {item}"))
            .Concat(outcome.Unverified.Select(item => $"Not verified · {item}"))
            .ToArray();
        var dialog = new Window
        {
            Title = "Accept open items and continue",
            Width = 720,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var list = new TextBox
        {
            Text = string.Join("\n\n", items),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 240
        };
        var panel = Stack(
            12,
            Text("Continue to the next stage with these items still open?", 15, Accent),
            Text("This does not mark them done. They are recorded on the run and shown to the reviewer, who can still request fixes. No implementation model request is made.", 12, Muted),
            new ScrollViewer { Content = list, MaxHeight = 300 },
            Row(
                Button("Accept and continue", () => { dialog.Close(true); return Task.CompletedTask; }),
                Button("Cancel", () => { dialog.Close(false); return Task.CompletedTask; })));
        panel.Margin = new Thickness(18);
        dialog.Content = panel;

        // Only on confirmation does it call ExecuteAsync, passing an empty string, false and
        // acceptLimitations: true.
        if (await dialog.ShowDialog<bool>(this))
            await ExecuteAsync(run, "", false, acceptLimitations: true);
    }
}
