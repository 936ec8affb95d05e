/*
 * Switches a grid between two columns and one as its width crosses 420. When wide, the second
 * control sits in column 1; when narrow, it drops below the first. The wide flag skips work while
 * the width stays on one side.
 */
#pragma warning disable CS1591, SpawnAgentNative001
using Avalonia.Controls;
namespace Pelnotro.Native.Desktop;

internal sealed partial class MainWindow
{
    // The workflow page's stage rail and the grid it shares with the stage editor.
    Control rail;
    Grid split;

    void InstallAdaptiveWideLayout(Grid grid, Control second)
    {
        bool? wide = null;
        void Apply(double width)
        {
            var next = width >= 420d;
            if (wide == next) return;
            wide = next;
            grid.ColumnDefinitions = new(next ? "*,*" : "*");
            Grid.SetColumn(second, next ? 1 : 0);
            Grid.SetRow(second, next ? 0 : 1);
        }
        grid.SizeChanged += (_, args) => Apply(args.NewSize.Width);
    }
}
#pragma warning restore CS1591
