/*
 * Nested helpers for the main window: a grid that spreads controls over equal columns, records
 * whose ToString gives the text a list shows for each choice, an observable stage tree node, and a
 * progress adapter.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Pelnotro.Native;

namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow : Window
{
    private sealed class UniformGridColumns : Grid
    {
        public UniformGridColumns(params Control[] columns)
        {
            ColumnSpacing = 10;
            for (var index = 0; index < columns.Length; index++)
            {
                // Every column is one star wide, so the space is split evenly, and each control
                // goes in the column matching its argument position.
                ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                SetColumn(columns[index], index);
                Children.Add(columns[index]);
            }
        }
    }

    private sealed record BrowserChoice(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record KindChoice(TrackerKind Kind)
    {
        public override string ToString() => Trackers.Label(Kind);
    }

    private sealed record ItemChoice(TrackerItem Item)
    {
        /// <summary>
        /// Status is added only when non-empty; Key "A1", Title "Fix", Status "Open" shows as "A1 ·
        /// Fix  [Open]".
        /// </summary>
        public override string ToString() => Item.Key + " · " + Item.Title + (Item.Status.Length > 0 ? "  [" + Item.Status + "]" : "");
    }

    private sealed record MoveChoice(TrackerMove Move)
    {
        /// <summary>
        /// A null Move shows the keep-status text, so a choice wrapping null stands for leaving the
        /// status as it is.
        /// </summary>
        public override string ToString() => Move?.Name ?? "Don't change the status";
    }

    private sealed class StageNode(int stage, string kind, string title) : INotifyPropertyChanged
    {
        private string title = title;

        public int Stage { get; } = stage;
        public string Kind { get; } = kind;
        public string Title
        {
            get => title;
            set
            {
                // Returning early on an equal value means no change event is raised for it.
                if (title == value) return;
                title = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            }
        }
        public string Detail { get; set; } = "";
        public ObservableCollection<StageNode> Children { get; } = [];
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Calls the delegate on the reporting thread, with no posting to a captured context as
        /// Progress&lt;T&gt; does.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
