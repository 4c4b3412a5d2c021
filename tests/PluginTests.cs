/*
 * Checks the timing-table view model that the plug-in puts behind its view: which tasks it lists
 * and selects, which hyperperiods a snapshot covers, where the reference netto comes from, and how
 * column choices follow the activation count. Further tests cover rebuilds following the host only
 * while the view is shown, and failed or superseded builds. Some tests wait for a shown window's
 * first build. Others take the model from an unshown view's DataContext and await RebuildAsync
 * themselves.
 */
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Headless.XUnit;

using Xunit;

using TimingTableExample;

using TMAnalyzer.Model.Measurements;
using TMAnalyzer.Views.TimingTable.Avalonia;

namespace TimingTableTests;

public class PluginTests
{
    private static TimingTableViewModel Model(TestHost host)
        => (TimingTableViewModel)((Control)new TimingTableViewPlugin().CreateView(host)).DataContext!;

    [AvaloniaFact]
    public async Task ShownView_SelectsBusiestTaskAndShowsHyperperiodsAroundCurrent()
    {
        var host = new TestHost { Measurement = TestHost.Sample(), CurrentHyperperiod = 10 };
        var (_, view, vm) = await host.Show();

        // Fast has 20 / 5 = 4 activations a hyperperiod against Slow's 2, so it is the one picked.
        Assert.Equal("Fast", vm.SelectedTask.Name);
        Assert.Equal(2, vm.Snapshot.TaskId);
        // Hyperperiods 5 to 15: five on each side of the current 10.
        Assert.Equal(Enumerable.Range(5, 11), vm.Snapshot.Blocks.Select(b => b.Hyperperiod));
        Assert.Same(vm.Snapshot, view.FindControl<HeatMapCanvas>("Canvas")!.Snapshot);
    }

    [AvaloniaFact]
    public void CreateView_ReusesModelForSameHost_DetachesItForAnother()
    {
        var plugin = new TimingTableViewPlugin();
        var first = new TestHost();
        var a = (Control)plugin.CreateView(first);
        var b = (Control)plugin.CreateView(first);
        Assert.NotSame(a, b);
        Assert.Same(a.DataContext, b.DataContext);

        var old = (TimingTableViewModel)a.DataContext!;
        // A different host gets a new model. After that the old model no longer follows the first
        // host, so loading a measurement there leaves its task list empty.
        Assert.NotSame(old, ((Control)plugin.CreateView(new TestHost())).DataContext);
        first.Load(TestHost.Sample());
        Assert.Empty(old.Tasks);
    }

    [AvaloniaFact]
    public void TaskList_LeavesOutEmptySlots_DefaultsToBusiest_KeepsSelectionAcrossMeasurements()
    {
        // Task 1 has no period and there is no sync task, so its count throws.
        var host = new TestHost { Measurement = TestHost.Csv("hyperperiod,20", "task,1,Free,0", "task,2,Slow,10", "task,3", "task,4,Fast,5") };
        var vm = Model(host);
        // Entries read id|name. The empty slot 3 is dropped, while Free stays listed even though
        // its count throws; Fast's 4 activations beat Slow's 2.
        Assert.Equal(new[] { "1|Free", "2|Slow", "4|Fast" }, vm.Tasks.Select(t => t.Display));
        Assert.Equal(4, vm.SelectedTask.Id);

        vm.SelectedTask = vm.Tasks[1];
        // The same tasks in another order: the selection stays on id 2, not on list position 1.
        host.Load(TestHost.Csv("hyperperiod,20", "task,4,Fast,5", "task,2,Slow,10"));
        Assert.Equal(2, vm.SelectedTask.Id);

        host.Load(null);
        Assert.Empty(vm.Tasks);
        Assert.Equal("No measurement loaded.", vm.Status);
        host.Load(TestHost.Csv("hyperperiod,20", "task,3"));
        Assert.Equal("The project has no tasks.", vm.Status);
    }

    [AvaloniaFact]
    public async Task Snapshot_CutsWindowAtEnds_LeavesGaps_ReferenceFromStatisticsElseUpperMedian()
    {
        // Hyperperiod 2 is missing, 3 has no entry for A, 1 has one that is not an activation;
        // hyperperiod 10 lies outside the window but counts in the statistics.
        var m = MeasurementFile.Parse(new[] { "hyperperiod,10", "task,1,A,5", "task,2,B,5",
            "act,0,1,0,1,1", "act,0,1,5,6,3", "act,1,1,10,11,2", "act,1,1", "act,3,2,30,31,1",
            "act,4,1,40,41,4", "act,10,1,100,101,100" }, statistics: true);
        var host = new TestHost { Measurement = m };
        var vm = Model(host);

        await vm.RebuildAsync();
        // Around hyperperiod 0 the window starts at 0. Of its hyperperiods only 0, 1 and 4 hold
        // entries for A: 2 is missing and 3 has only B.
        Assert.Equal(new[] { 0, 1, 4 }, vm.Snapshot.Blocks.Select(b => b.Hyperperiod));
        // The second cell of hyperperiod 1 is the three-field entry, which has no netto.
        Assert.True(double.IsNaN(vm.Snapshot.Blocks[1].Cells[1].Netto));
        Assert.True(vm.Snapshot.ReferenceFromStatistics);
        // A's nettos over the whole file, 1, 3, 2, 4 and 100, average 110 / 5 = 22 ms. Its 5 ms
        // period gives 10 / 5 = 2 activations a hyperperiod.
        Assert.StartsWith("Hyperperiods 0–4, 2 activations per hyperperiod, reference 22.000 ms (statistics)", vm.Status);

        // A statistic without runtimes has a NaN mean; so has no statistic at all.
        m.HyperperiodStatistics[1] = new TaskStatistic(new());
        await vm.RebuildAsync();
        // The shown nettos 1, 3, 2 and 4 give the upper median 3.
        Assert.Equal(3, vm.Snapshot.ReferenceNetto);
        Assert.Contains("reference 3.000 ms (median of the shown hyperperiods)", vm.Status);

        host.CurrentHyperperiod = 10;
        vm.SelectedTask = vm.Tasks[1];
        await vm.RebuildAsync();
        // The window around 10 now takes in hyperperiod 10, but that one has an entry only for A.
        Assert.Empty(vm.Snapshot.Blocks);
        Assert.Equal("B has no activations around hyperperiod 10.", vm.Status);
    }

    [AvaloniaFact]
    public async Task ShownView_FollowsHost_HiddenOneRebuildsWhenShownAgain()
    {
        var host = new TestHost { Measurement = TestHost.Sample() };
        var (window, view, vm) = await host.Show();
        host.MoveTo(12);
        await TestHost.Settle(vm);
        Assert.Equal(12, vm.Snapshot.CurrentHyperperiod);

        // With the view out of the window the model stops following: the move to 3 leaves the
        // snapshot at 12 until the view is put back.
        window.Content = null;
        host.MoveTo(3);
        await TestHost.Settle(vm);
        Assert.Equal(12, vm.Snapshot.CurrentHyperperiod);

        window.Content = view;
        await TestHost.Settle(vm);
        Assert.Equal(3, vm.Snapshot.CurrentHyperperiod);

        // Without a task selector that clears the selection on a reload, a new measurement whose
        // tasks equal the old ones is shown too.
        var alone = new TimingTableViewModel(host);
        // A model made directly, with no view, is started by Activate.
        alone.Activate();
        host.Load(TestHost.Csv("hyperperiod,20", "task,1,Slow,10", "task,2,Fast,5", "act,3,2,60,61,9"));
        await TestHost.Settle(alone);
        // Fast is picked again, and its only block is hyperperiod 3 with netto 9.
        Assert.Equal(9, alone.Snapshot.Blocks.Single().Cells[0].Netto);
    }

    [AvaloniaFact]
    public async Task Columns_OfferDivisors_NewTaskTakesLargest_NavigationKeepsChoice()
    {
        var host = new TestHost { Measurement = TestHost.Sample() };
        var (_, _, vm) = await host.Show();
        // Fast's four activations a hyperperiod allow 1, 2 or 4 columns, the divisors of 4, and
        // the largest is taken.
        Assert.Equal(new[] { 1, 2, 4 }, vm.ColumnOptions);
        Assert.Equal(4, vm.Columns);

        vm.Columns = 1;
        host.MoveTo(6);
        await TestHost.Settle(vm);
        Assert.Equal(6, vm.Snapshot.CurrentHyperperiod);
        Assert.Equal(1, vm.Columns);

        vm.SelectedTask = vm.Tasks.First(t => t.Name == "Slow");
        await TestHost.Settle(vm);
        // Slow has two activations, so only 1 and 2 remain and the new task takes 2.
        Assert.Equal(new[] { 1, 2 }, vm.ColumnOptions);
        Assert.Equal(2, vm.Columns);
    }

    [AvaloniaFact]
    public async Task FailedBuild_ReportsError_SupersededBuildsAreDropped()
    {
        // Statistics claimed but none given: the statistics lookup throws.
        var failing = TestHost.Sample();
        failing.HasStatistic = true;
        var host = new TestHost { Measurement = failing };
        var vm = Model(host);
        await vm.RebuildAsync();
        Assert.StartsWith("Timing table could not be built: ", vm.Status);
        Assert.Same(TimingTableSnapshot.Empty, vm.Snapshot);

        // A newer build (here: no measurement) supersedes a running one, whether it fails or not.
        host.Measurement = TestHost.Sample();
        await vm.RebuildAsync();
        var status = vm.Status;
        host.Measurement = failing;
        // The failing build is started but not awaited. The newer build starts before it ends, so
        // the failing build's error never reaches Status.
        var superseded = vm.RebuildAsync();
        host.Measurement = null;
        await vm.RebuildAsync();
        await superseded;
        Assert.Equal(status, vm.Status);

        host.Measurement = TestHost.Sample();
        superseded = vm.RebuildAsync();
        host.Measurement = null;
        await vm.RebuildAsync();
        await superseded;
        // In the same way, a superseded successful build does not replace the Empty snapshot of
        // the newer build.
        Assert.Same(TimingTableSnapshot.Empty, vm.Snapshot);
    }
}
