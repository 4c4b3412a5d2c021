// Stand-in for the host application's SDK: just what the timing-table plug-in calls.
using System.Collections.Generic;

using TMAnalyzer.Model.SystemSettings;

namespace TMAnalyzer.Model.Measurements;

/// <summary>One activation of a task; times in ms.</summary>
public sealed record TaskActivation(double Start, double End, double NettoRuntime);

/// <summary>A task's entries in one hyperperiod; a null entry stands for a missing activation.</summary>
public sealed class HyperperiodTask
{
    private readonly List<TaskActivation?> _entries = new();

    public int Length => _entries.Count;
    public TaskActivation? this[int index] => _entries[index];
    public void Add(TaskActivation? entry) => _entries.Add(entry);
}

/// <summary>One hyperperiod: each task's entries, by task id.</summary>
public sealed class Hyperperiod
{
    private readonly Dictionary<int, HyperperiodTask> _tasks = new();

    /// <summary>Throws KeyNotFoundException for a task with no entry in this hyperperiod.</summary>
    public HyperperiodTask this[int taskId] => _tasks[taskId];

    /// <summary>The task's entries, made empty on first use.</summary>
    public HyperperiodTask Table(int taskId)
        => _tasks.TryGetValue(taskId, out var table) ? table : _tasks[taskId] = new HyperperiodTask();
}

/// <summary>A task's statistic over the whole measurement: its netto runtimes in ms.</summary>
public sealed record TaskStatistic(List<double> NettoRuntime);

public sealed class Measurement(Project project, IReadOnlyList<Hyperperiod?> hyperperiods)
{
    public Project Project { get; } = project;

    /// <summary>The number of hyperperiods.</summary>
    public int Length => hyperperiods.Count;

    /// <summary>The hyperperiod, or null where it is missing.</summary>
    public Hyperperiod? this[int index] => hyperperiods[index];

    public bool HasStatistic { get; set; }

    /// <summary>Indexed by task id; null for a task without a statistic.</summary>
    public TaskStatistic?[] HyperperiodStatistics { get; set; } = [];
}
