using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Headless.XUnit;

using Xunit;

using TMAnalyzer.Views.TimingTable.Avalonia;

namespace TimingTableTests;

public class PluginTests
{
    [AvaloniaFact]
    public async Task ShownView_SelectsBusiestTaskAndShowsHyperperiodsAroundCurrent()
    {
        var host = new TestHost { Measurement = TestHost.Sample(), CurrentHyperperiod = 10 };
        var (_, view, vm) = await host.Show();

        Assert.Equal("Fast", vm.SelectedTask.Name);
        Assert.Equal(2, vm.Snapshot.TaskId);
        Assert.Equal(Enumerable.Range(5, 11), vm.Snapshot.Blocks.Select(b => b.Hyperperiod));
        Assert.Same(vm.Snapshot, view.FindControl<HeatMapCanvas>("Canvas")!.Snapshot);
    }
}
