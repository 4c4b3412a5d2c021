// The stand-in host's start: one window that shows the timing-table plug-in.
// dotnet run --project example -- [--statistics] [measurement-file]
using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Themes.Fluent;

using TMAnalyzer.Views.TimingTable.Avalonia;

namespace TimingTableExample;

public sealed class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var plugin = new TimingTableViewPlugin();
        // This stand-in has no licence server, so it grants no licence.
        if (plugin.RequiredLicenseProject != null)
        {
            Console.Error.WriteLine($"{plugin.Title} needs a licence for {plugin.RequiredLicenseProject}; none is granted here.");
            return 1;
        }

        var host = new ExampleHost(args.FirstOrDefault(a => a != "--statistics"), args.Contains("--statistics"));
        if (!Reload(host)) return 1;

        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args, lifetime => lifetime.Startup += (_, _) =>
            {
                var window = new Window { Title = plugin.Title, Width = 1000, Height = 700, Content = plugin.CreateView(host) };
                // Tunnelling, so the host's navigation comes before the view's controls.
                window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
                {
                    switch (e.Key)
                    {
                        case Key.PageDown: host.Move(1); break;
                        case Key.PageUp: host.Move(-1); break;
                        case Key.F5: Reload(host); break;
                        default: return;
                    }
                    e.Handled = true;
                }, RoutingStrategies.Tunnel);
                lifetime.MainWindow = window;
            });
    }

    /// <summary>A file that can't be read is reported and the old measurement stays.</summary>
    private static bool Reload(ExampleHost host)
    {
        try { host.Reload(); return true; }
        catch (Exception e) when (e is FormatException or System.IO.IOException)
        {
            Console.Error.WriteLine(e.Message);
            return false;
        }
    }
}
