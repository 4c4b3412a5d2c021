using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;

using TimingTableExample;

using TMAnalyzer.Core.Views;
using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Views.TimingTable.Avalonia;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(TimingTableTests.TestHost))]
// The tests share one UI thread; run in parallel, they interleave at every await and delay each other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TimingTableTests;

/// <summary>The host as the application joins the plug-in; the tests set its measurement and navigation.</summary>
public sealed class TestHost : IViewHost
{
    // Skia draws the frames, so a test can read the colours of the heat map.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public Measurement? Measurement { get; set; }
    public int CurrentHyperperiod { get; set; }
    public event Action? MeasurementChanged;
    public event Action? CurrentHyperperiodChanged;
    public List<string> Gantt { get; } = new();

    public void OpenInGantt(int hyperperiod, int taskId, double start, double end)
        => Gantt.Add($"{hyperperiod} {taskId} {start}-{end}");

    public void Load(Measurement? measurement)
    {
        Measurement = measurement;
        MeasurementChanged?.Invoke();
    }

    public void MoveTo(int hyperperiod)
    {
        CurrentHyperperiod = hyperperiod;
        CurrentHyperperiodChanged?.Invoke();
    }

    public static Measurement Csv(params string[] lines) => MeasurementFile.Parse(lines, statistics: false);

    /// <summary>
    /// 20 hyperperiods of 20 ms: task 1 "Slow" (10 ms, netto 2 and 3), task 2 "Fast" (5 ms, netto 1 to 4),
    /// task 3 an empty slot.
    /// </summary>
    public static Measurement Sample() => Csv(new[] { "hyperperiod,20", "task,1,Slow,10", "task,2,Fast,5", "task,3" }
        .Concat(Enumerable.Range(0, 20 * 4).Select(k => $"act,{k / 4},2,{k * 5},{k * 5 + 1},{k % 4 + 1}"))
        .Concat(Enumerable.Range(0, 20 * 2).Select(k => $"act,{k / 2},1,{k * 10},{k * 10 + 3},{k % 2 + 2}")).ToArray());

    /// <summary>The plug-in's view for this host in a shown window, once its first build is done.</summary>
    public async Task<(Window Window, TimingTableView View, TimingTableViewModel Vm)> Show()
    {
        var view = (TimingTableView)new TimingTableViewPlugin().CreateView(this);
        var window = new Window { Width = 800, Height = 600, Content = view };
        window.Show();
        var vm = (TimingTableViewModel)view.DataContext!;
        await Settle(vm);
        return (window, view, vm);
    }

    /// <summary>Waits for the running build and lets the window lay out.</summary>
    public static async Task Settle(TimingTableViewModel vm)
    {
        for (int i = 0; i < 500 && vm.IsBusy; i++) await Task.Delay(10);
        Dispatcher.UIThread.RunJobs();
    }
}
