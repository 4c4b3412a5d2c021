// The stand-in host: does the host application's part for the timing-table plug-in and no more.
using System;
using System.Globalization;

using TMAnalyzer.Core.Views;
using TMAnalyzer.Model.Measurements;

namespace TimingTableExample;

public sealed class ExampleHost(string? file, bool statistics) : IViewHost
{
    public Measurement? Measurement { get; private set; }
    public event Action? MeasurementChanged;

    public int CurrentHyperperiod { get; private set; }
    public event Action? CurrentHyperperiodChanged;

    /// <summary>Reads the file again (without one, no measurement is loaded) and tells the views.</summary>
    public void Reload()
    {
        if (file != null) Measurement = MeasurementFile.Load(file, statistics);
        MeasurementChanged?.Invoke();
    }

    /// <summary>Moves the navigation by delta within the measurement's hyperperiods.</summary>
    public void Move(int delta)
    {
        int target = Math.Clamp(CurrentHyperperiod + delta, 0, Math.Max(0, (Measurement?.Length ?? 0) - 1));
        if (target == CurrentHyperperiod) return;
        CurrentHyperperiod = target;
        CurrentHyperperiodChanged?.Invoke();
    }

    /// <summary>Stands in for the host's Gantt chart.</summary>
    public void OpenInGantt(int hyperperiod, int taskId, double start, double end)
        => Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"Open in Gantt: hyperperiod {hyperperiod}, task {taskId}, {start}-{end} ms"));
}
