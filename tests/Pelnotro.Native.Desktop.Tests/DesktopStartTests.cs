using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace Pelnotro.Native.Desktop.Tests;

/// <summary>The program's own start, and the sidebar pages behind the gate.</summary>
public class DesktopStartTests
{
    [Fact]
    public Task The_app_opens_its_window_on_the_gate_and_a_second_start_reaches_it_until_exit() => Desktop.Run(async () =>
    {
        using var desktop = new Desktop();
        Environment.SetEnvironmentVariable("PELNOTRO_NATIVE_DATA_DIR", desktop.Data);
        // The shared headless App starts its window as the program does, under a classic desktop lifetime.
        using var lifetime = new ClassicDesktopStyleApplicationLifetime();
        ((App)Application.Current!).Start(lifetime);
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        window.Show();

        await Desktop.WaitFor(window, "Welcome to PELNOTRO Agents Hub");
        Assert.Same(Desktop.Page(window, "gateView"), window.Content);
        // Show's own activation is settled first; a second start then activates the window.
        Dispatcher.UIThread.RunJobs();
        var activated = false;
        window.Activated += (_, _) => activated = true;
        Assert.True(DesktopInstance.ActivateExisting(desktop.Data));
        for (var tries = 0; tries < 100 && !activated; tries++) await Task.Delay(20);
        Assert.True(activated);
        // The lifetime's exit disposes the listener, so a later start opens its own window. Shutdown()
        // would also stop the shared dispatcher, so the window closes and Exit is raised as Shutdown() raises it.
        window.Close();
        var exit = (EventHandler<ControlledApplicationLifetimeExitEventArgs>?)typeof(ClassicDesktopStyleApplicationLifetime).GetField("Exit", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(lifetime);
        exit?.Invoke(lifetime, new ControlledApplicationLifetimeExitEventArgs(0));
        Assert.False(DesktopInstance.ActivateExisting(desktop.Data));
    });

    [Fact]
    public Task Each_sidebar_page_builds_behind_the_gate() => Desktop.Run(() =>
    {
        using var desktop = new Desktop();
        var window = desktop.Open();
        desktop.Licensed(window);
        var pages = new Dictionary<string, string?> { ["Chat"] = "chatContent", ["Agents World"] = "worldScroll", ["Workflows"] = "workflowContent", ["Connections"] = "connectionContent", ["Code changes"] = null };
        var navigation = Desktop.Field<Dictionary<string, Button>>(window, "navigation");
        var host = (ContentControl)Desktop.Page(window, "pageHost");
        // A failure the click handler catches is shown in the status line.
        var status = (TextBlock)Desktop.Page(window, "status");
        foreach (var (name, field) in pages)
        {
            var before = status.Text;
            navigation[name].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            var page = Assert.IsAssignableFrom<Control>(host.Content);
            if (field is not null) Assert.Same(Desktop.Page(window, field), page);
            else Assert.Contains(Desktop.All<TextBlock>(page), text => text.Text == "Code changes.");
            Assert.True(page.IsAttachedToVisualTree() && page.IsEffectivelyVisible, name);
            Assert.Equal(before, status.Text);
        }
        window.Close();
        return Task.CompletedTask;
    });
}
