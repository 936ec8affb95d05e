/*
 * Builds the settings panel for remembered browser-action grants and the evidence preview tab.
 * RefreshPermissionSettings rebuilds the rows from approvalGrants on every call and looks up
 * account and chat names in the store. Each revoke button calls it again. BuildPreview lays out
 * the file list, the captioned screenshot and a results pane in a grid that rearranges itself
 * below 760 pixels of width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

/// <summary>Saved browser-action permissions and the evidence preview tab.</summary>
internal sealed partial class MainWindow
{
    private Control BuildPermissionSettings()
    {
        // Fills the rows before the panel is returned, so the list is populated on first display.
        RefreshPermissionSettings();
        return Frame(Stack(
            10,
            Text("Saved browser permissions", 18, Accent),
            Text("Permissions apply to one browser tool, project and Codex account. Chat grants also apply only to that conversation. Revoking a grant makes future calls ask again; it does not undo actions already running.", 12, Muted),
            Row(
                Button("Refresh permissions", () => { RefreshPermissionSettings(); return Task.CompletedTask; }),
                Button("Revoke all saved permissions", () => { approvalGrants.RevokeAll(); RefreshPermissionSettings(); return Task.CompletedTask; })),
            new ScrollViewer { Content = permissionRows, MaxHeight = 300 }));
    }

    private void RefreshPermissionSettings()
    {
        permissionRows.Children.Clear();
        var grants = approvalGrants.List();
        if (grants.Length == 0)
        {
            permissionRows.Children.Add(Text("No browser permissions are remembered.", 12, Muted));
            return;
        }

        var profiles = store.ReadProfiles();
        var chats = store.ReadSessions();
        // Shows the newest grants first. A grant without a ProfileId shows as the default CLI
        // account, and a ProfileId with no matching stored profile shows as "Removed account".
        foreach (var grant in grants.OrderByDescending(g => g.Created))
        {
            var account = grant.ProfileId is Guid id
                ? profiles.FirstOrDefault(profile => profile.Id == id)?.Name ?? "Removed account"
                : "Default CLI account";
            // A chat-scoped grant shows its chat title, or the raw id when no stored session has
            // that id.
            var scope = grant.ConversationId is Guid conversation
                ? "Chat: " + (chats.FirstOrDefault(chat => chat.Id == conversation)?.Title ?? conversation.ToString())
                : "Always for this project";
            permissionRows.Children.Add(Frame(Stack(4,
                Text($"{grant.Tool} · {scope}", 13, Accent),
                Text($"{grant.Project} · {account}", 12, Muted),
                Button("Revoke", () =>
                {
                    // Each button captures its own grant. After revoking, the whole list is
                    // rebuilt instead of removing a single row.
                    approvalGrants.Revoke(grant.Id);
                    RefreshPermissionSettings();
                    return Task.CompletedTask;
                }))));
        }
    }

    private Control BuildPreview()
    {
        previewFiles.SelectionChanged += (_, _) => ShowPreviewImage();

        // The columns hold the file list, the caption with the image, and the results. The
        // starting widths of 190 and 270 are replaced on the first SizeChanged.
        var images = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*,270"), ColumnSpacing = 12 };
        images.Children.Add(previewFiles);
        var evidence = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), ClipToBounds = true };
        previewCaption.MaxLines = 2;
        previewCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        evidence.Children.Add(previewCaption);
        Grid.SetRow(previewImage, 1);
        evidence.Children.Add(previewImage);
        Grid.SetColumn(evidence, 1);
        images.Children.Add(evidence);

        var results = new ScrollViewer { Content = previewResults };
        var resultsPane = new Expander { Header = "Design links & results", IsExpanded = true, Content = results, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        // The second row is used only by the narrow layout, where the results pane moves below the
        // images.
        images.RowDefinitions = new RowDefinitions("*,Auto");
        // Remembers the previous layout so the expander is reset only when the width crosses the
        // threshold. A user's toggle then survives resizes within one layout.
        bool? wasNarrow = null;
        images.SizeChanged += (_, _) =>
        {
            // For example, at 700 pixels the columns become 135, star and 0, and the pane spans
            // row 1, capped at 155 high and collapsed. At 900 pixels the pane returns to column 2
            // at 250 wide and expanded.
            var narrow = images.Bounds.Width < 760;
            images.ColumnDefinitions[0].Width = new GridLength(narrow ? 135 : 170);
            images.ColumnDefinitions[2].Width = new GridLength(narrow ? 0 : 250);
            Grid.SetColumn(resultsPane, narrow ? 0 : 2);
            Grid.SetRow(resultsPane, narrow ? 1 : 0);
            Grid.SetColumnSpan(resultsPane, narrow ? 3 : 1);
            resultsPane.MaxHeight = narrow ? 155 : double.PositiveInfinity;
            if (wasNarrow != narrow)
            {
                resultsPane.IsExpanded = !narrow;
                wasNarrow = narrow;
            }
        };
        // Sets the wide placement before any SizeChanged has run.
        Grid.SetColumn(resultsPane, 2);
        images.Children.Add(resultsPane);

        var panel = new DockPanel();
        var actions = Row(
            Button("↻ Refresh evidence", () => { RefreshPreview(true); return Task.CompletedTask; }),
            Button("Expand screenshot", ExpandScreenshotAsync),
            Text("Screenshots · Figma · verification", 13, Accent));
        actions.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        panel.Children.Add(images);

        // Disposes whichever bitmap is current when the window closes.
        Closed += (_, _) => previewBitmap?.Dispose();
        return panel;
    }
}
