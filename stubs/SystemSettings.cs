// Stand-in for the host application's SDK: just what the timing-table plug-in calls.
using System;
using System.Collections.Generic;

namespace TMAnalyzer.Model.SystemSettings;

/// <summary>A task of the system; Period in ms, 0 when it has none of its own.</summary>
public record OsTask(int Id, string Name, double Period)
{
    /// <summary>
    /// The task's activations in one hyperperiod. A task without a period of its own runs as often
    /// as the sync task; with neither there is nothing to count from.
    /// </summary>
    public int ActivationCount(double hyperperiodLength, OsTask? sync)
    {
        if (Period > 0) return (int)Math.Round(hyperperiodLength / Period);
        if (sync is { Period: > 0 }) return sync.ActivationCount(hyperperiodLength, null);
        throw new InvalidOperationException($"Task {Id} has no period and no periodic sync task.");
    }
}

/// <summary>An empty task slot.</summary>
public sealed record OsTaskEmpty(int Id) : OsTask(Id, "", 0);

public sealed class SystemSetting
{
    public List<OsTask> Tasks { get; } = new();
    public OsTask? SyncTask { get; set; }
}

public sealed class Project
{
    public SystemSetting SystemSetting { get; } = new();

    /// <summary>Length of one hyperperiod in ms.</summary>
    public double HyperperiodLength { get; set; }
}
