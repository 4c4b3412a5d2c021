using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TMAnalyzer.Core.Helper;
using TMAnalyzer.Core.Views;
using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Model.SystemSettings;

namespace TMAnalyzer.Views.TimingTable.Avalonia;

/// <summary>
/// A selectable task: its id and its name.
/// </summary>
public sealed record TaskItem(int Id, string Name)
{
    /// <summary>The text shown in the task selector.</summary>
    public string Display => $"{Id}|{Name}";
}

/// <summary>
/// Builds and navigates <see cref="TimingTableSnapshot"/>s of the hyperperiods around
/// the current hyperperiod (plus a window of ±<see cref="Window"/> hyperperiods).
/// Builds run off the UI thread and a newer build supersedes an older one; the number
/// of columns of the table is configured explicitly.
/// </summary>
public partial class TimingTableViewModel : ObservableObject
{
    /// <summary>Hyperperiods shown before and after the current one.</summary>
    public const int Window = 5;

    /// <summary>Selectable tasks of the project.</summary>
    public ObservableCollection<TaskItem> Tasks { get; } = new();

    /// <summary>Column counts offered for the current task (its divisors of the activation count).</summary>
    public ObservableCollection<int> ColumnOptions { get; } = new();

    private readonly IViewHost _host;
    private int _generation;
    private int _attachedViews;
    private bool _isDirty = true;

    [ObservableProperty] private TaskItem _selectedTask;
    [ObservableProperty] private int _columns = 1;

    /// <summary>
    /// Contrast of the colors; <see cref="Pow"/> is derived from it and is notified along with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Pow))]
    private int _contrast = 1;

    [ObservableProperty] private double _cellSize = 10;
    [ObservableProperty] private TimingTableSnapshot _snapshot = TimingTableSnapshot.Empty;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _hoverText = "";

    public TimingTableViewModel(IViewHost host)
    {
        _host = host;
        _host.MeasurementChanged += OnMeasurementChanged;
        _host.CurrentHyperperiodChanged += RequestRebuild;
        RefreshTasks();
    }

    /// <summary>Unsubscribes from the host and cancels pending builds.</summary>
    public void Detach()
    {
        _host.MeasurementChanged -= OnMeasurementChanged;
        _host.CurrentHyperperiodChanged -= RequestRebuild;
        // Increasing the counter makes any build still running drop its result.
        _generation++;
    }

    /// <summary>Called when a view of this table becomes visible.</summary>
    public void Activate()
    {
        _attachedViews++;
        if (_isDirty)
        {
            _ = RebuildAsync();
        }
    }

    /// <summary>Called when a view of this table becomes invisible.</summary>
    public void Deactivate() => _attachedViews = Math.Max(0, _attachedViews - 1);

    private void RequestRebuild()
    {
        _isDirty = true;
        // A hidden instance keeps its data and rebuilds on the next Activate.
        if (_attachedViews > 0)
        {
            _ = RebuildAsync();
        }
    }

    /// <summary>Power applied to colors: 0.4 for zero contrast, doubled above a contrast of 5, otherwise the contrast itself.</summary>
    public double Pow => Contrast == 0 ? 0.4 : (Contrast > 5 ? Contrast * 2 : Contrast);

    /// <summary>Wall time of the last build in milliseconds (0 when nothing was built yet).</summary>
    public double LastBuildMs { get; private set; }

    /// <summary>Whether a measurement is currently loaded.</summary>
    public bool HasMeasurement => _host.Measurement != null;

    private void OnMeasurementChanged()
    {
        var selected = SelectedTask;
        RefreshTasks();
        // The host raises no separate notification for this derived property.
        OnPropertyChanged(nameof(HasMeasurement));
        // A task equal to the selected one (same id and name) leaves SelectedTask unchanged and so
        // starts no rebuild of its own; a changed selection has started one already.
        if (ReferenceEquals(selected, SelectedTask)) RequestRebuild();
    }

    private void RefreshTasks()
    {
        int? keep = SelectedTask?.Id;
        Tasks.Clear();

        var m = _host.Measurement;
        TaskItem busiest = null;
        if (m != null)
        {
            int max = -1;
            var project = m.Project;
            var sync = project.SystemSetting.SyncTask as OsTask;
            double hp = project.HyperperiodLength;
            foreach (var t in project.SystemSetting.Tasks.Where(t => t is not OsTaskEmpty))
            {
                var item = new TaskItem(t.Id, t.Name);
                Tasks.Add(item);
                int count;
                // A task whose activation count cannot be computed counts as zero and only becomes
                // the busiest if no other task reaches above zero.
                try { count = t.ActivationCount(hp, sync); }
                catch { count = 0; }
                // A strict comparison keeps the first task among those with equal counts.
                if (count > max) { max = count; busiest = item; }
            }
        }

        // Priority: the previously selected id if it still exists, then the task with the most
        // activations per hyperperiod, then the first task. A changed selection triggers a
        // rebuild through OnSelectedTaskChanged.
        SelectedTask = Tasks.FirstOrDefault(t => t.Id == keep) ?? busiest ?? Tasks.FirstOrDefault();
        if (SelectedTask == null)
        {
            // With no task the selection setter may not trigger a rebuild, so the empty state is
            // set directly.
            Snapshot = TimingTableSnapshot.Empty;
            Status = m == null ? "No measurement loaded." : "The project has no tasks.";
        }
    }

    /// <summary>
    /// (Re)builds the snapshot of the current task and center hyperperiod. A newer
    /// request supersedes an older one. Runs the model reader off the UI thread.
    /// </summary>
    public async Task RebuildAsync()
    {
        var m = _host.Measurement;
        var task = SelectedTask;
        // Every build, and Detach, increments the counter; a build only publishes its result while
        // its number is still the latest, so results that finish out of order are discarded.
        int generation = ++_generation;
        // Cleared before the early return too, so an empty snapshot also counts as current until
        // the next change request.
        _isDirty = false;

        if (m == null || task == null || m.Length == 0)
        {
            // A running build that this one supersedes leaves the busy state to it.
            IsBusy = false;
            Snapshot = TimingTableSnapshot.Empty;
            return;
        }

        // Read the center so that a change of view during the build cannot move it.
        int center = Math.Clamp(_host.CurrentHyperperiod, 0, m.Length - 1);
        IsBusy = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        TimingTableSnapshot snap;
        try
        {
            // ConfigureAwait(true) returns to the UI context, so the properties below are set on
            // the UI thread.
            snap = await Task.Run(() => Build(m, task, center)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A superseded build must not overwrite the newer one's status.
            if (generation != _generation) return;
            IsBusy = false;
            Status = "Timing table could not be built: " + ex.Message;
            Snapshot = TimingTableSnapshot.Empty;
            return;
        }

        // A newer request started meanwhile: drop this result.
        if (generation != _generation) return;
        LastBuildMs = sw.Elapsed.TotalMilliseconds;
        IsBusy = false;

        // Compared against the old snapshot before it is replaced; an empty previous snapshot
        // makes this count as a task change and selects the largest column count.
        UpdateColumnOptions(snap.ActivationCount, taskChanged: snap.TaskId != Snapshot.TaskId);
        Snapshot = snap;
        HoverText = "";
        Status = snap.Blocks.Count == 0
            ? $"{task.Name} has no activations around hyperperiod {center}."
            : $"Hyperperiods {snap.Blocks[0].Hyperperiod}–{snap.Blocks[^1].Hyperperiod}, {snap.ActivationCount} activations per hyperperiod, " +
              $"reference {snap.ReferenceNetto:0.000} ms " + (snap.ReferenceFromStatistics ? "(statistics)" : "(median of the shown hyperperiods)") +
              $", built in {LastBuildMs:0} ms";
    }

    /// <summary>
    /// Builds the snapshot from the measurement without touching view model state;
    /// <see cref="RebuildAsync"/> only schedules it and decides whether the result is
    /// still current.
    /// </summary>
    private static TimingTableSnapshot Build(Measurement m, TaskItem task, int center)
    {
        var blocks = new List<HyperperiodBlock>();
        // Near the start or end of the measurement the window is cut off rather than shifted, so
        // fewer than 2·Window+1 blocks can result.
        int first = Math.Max(0, center - Window);
        int last = Math.Min(m.Length - 1, center + Window);
        for (int h = first; h <= last; h++)
        {
            var hyperperiod = m[h];
            // Missing hyperperiods, tasks without an entry and empty tables leave gaps; block
            // hyperperiod numbers need not be contiguous.
            if (hyperperiod == null) continue;
            HyperperiodTask table;
            try { table = hyperperiod[task.Id]; }
            catch (KeyNotFoundException) { continue; }
            if (table == null || table.Length == 0) continue;

            var cells = new TimingCell[table.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                // Entries that are not activations become NaN cells, so every column position
                // stays filled; NaN is skipped when computing the median.
                cells[i] = table[i] is TaskActivation a
                    ? new TimingCell(a.NettoRuntime, a.Start, a.End)
                    : new TimingCell(double.NaN, double.NaN, double.NaN);
            }
            blocks.Add(new HyperperiodBlock(h, cells));
        }

        // Take the reference from the task statistics when it is available: it is the
        // same value across all hyperperiods and matches the rest of the application.
        double reference = double.NaN;
        bool fromStats = false;
        // Only read when statistics exist; a null entry or missing runtime leads to the median
        // fallback.
        var stat = m.HasStatistic ? m.HyperperiodStatistics[task.Id] : null;
        if (stat?.NettoRuntime != null)
        {
            reference = stat.NettoRuntime.Avg();
            // An average that is NaN, zero or negative is not used; the median fallback replaces
            // it.
            fromStats = !double.IsNaN(reference) && reference > 0;
        }
        if (!fromStats)
        {
            // Otherwise: the median over all cells in the window.
            var values = blocks.SelectMany(b => b.Cells)
                               .Select(c => c.Netto)
                               .Where(n => !double.IsNaN(n))
                               .OrderBy(n => n)
                               .ToArray();
            // Upper median: with an even count, the later middle value is taken (4 values give
            // index 2), so no average of two samples is formed.
            reference = values.Length == 0 ? double.NaN : values[values.Length / 2];
        }

        return new TimingTableSnapshot(task.Id, task.Name, center, reference, fromStats, blocks);
    }

    private void UpdateColumnOptions(int activations, bool taskChanged)
    {
        // Keep the chosen column count while navigating; a new task, or a count that is
        // no longer offered, switches to the largest option.
        var options = (activations > 0 ? MathUtils.DividerOf(activations) : new List<int> { 1 })
                      .Distinct().ToList();
        int keep = Columns;

        if (!ColumnOptions.SequenceEqual(options))
        {
            ColumnOptions.Clear();
            foreach (var o in options) ColumnOptions.Add(o);
        }

        // ColumnOptions is never empty here, because with no activations it holds the single
        // option 1.
        Columns = taskChanged || !ColumnOptions.Contains(keep) ? ColumnOptions[^1] : keep;
        // Raised even when the value is unchanged, so a view whose layout depends on the options
        // also re-reads the column count.
        OnPropertyChanged(nameof(Columns));
    }

    [RelayCommand]
    private void OpenInGantt(CellHit hit)
    {
        if (hit == null) return;
        _host.OpenInGantt(hit.Hyperperiod, Snapshot.TaskId, hit.Cell.Start, hit.Cell.End);
    }

    [RelayCommand]
    private void ZoomIn() => CellSize = Math.Min(40, CellSize + 2);

    [RelayCommand]
    private void ZoomOut() => CellSize = Math.Max(2, CellSize - 2);

    /// <summary>Updates the status text with the activation under the pointer.</summary>
    public void Hover(CellHit hit)
    {
        HoverText = hit == null
            ? ""
            : $"Hyperperiod: {hit.Hyperperiod} / Activation: {hit.Index} / Netto: {hit.Cell.Netto:0.000} ms / Start: {hit.Cell.Start:0.000} ms";
    }

    partial void OnSelectedTaskChanged(TaskItem value) => RequestRebuild();
}
