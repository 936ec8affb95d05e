using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Pelnotro.Native.Desktop;

/// <summary>The program's start: one window per data directory; a second start activates the first and exits.</summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (DesktopInstance.ActivateExisting(AgentSetup.DataDirectory)) return 0;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) Start(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Opens the window over the data directory and answers later starts until the lifetime exits.</summary>
    internal void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var directory = AgentSetup.DataDirectory;
        var window = new MainWindow(new RunStore(directory));
        desktop.MainWindow = window;
        var instance = new DesktopInstance(directory, () => Dispatcher.UIThread.Post(window.Activate));
        desktop.Exit += (_, _) => instance.Dispose();
    }
}
