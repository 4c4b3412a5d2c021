using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Platform;

using Xunit;

using TMAnalyzer.Views.TimingTable.Avalonia;

namespace TimingTableTests;

public class HeatMapTests
{
    [AvaloniaFact]
    public async Task RenderedCells_AtReferenceGreen_FasterBlue_SlowerRed()
    {
        // The median, 1 ms, is the reference.
        var host = new TestHost { Measurement = TestHost.Csv("hyperperiod,30", "task,1,T,10",
            "act,0,1,0,1,1", "act,0,1,10,11,0.2", "act,0,1,20,21,2.8") };
        var (window, view, _) = await host.Show();
        var canvas = view.FindControl<HeatMapCanvas>("Canvas")!;
        var frame = window.CaptureRenderedFrame()!;

        // Cell centres: inset 8 and label 64 to the left, 10 px cells 11 px apart.
        Color Cell(int index)
        {
            var p = canvas.TranslatePoint(new Point(77 + 11 * index, 13), window)!.Value;
            using var fb = frame.Lock();
            byte At(int channel) => Marshal.ReadByte(fb.Address, (int)p.Y * fb.RowBytes + (int)p.X * 4 + channel);
            return fb.Format == PixelFormat.Rgba8888 ? Color.FromRgb(At(0), At(1), At(2)) : Color.FromRgb(At(2), At(1), At(0));
        }

        var (at, below, above) = (Cell(0), Cell(1), Cell(2));
        Assert.True(at.G > at.R && at.G > at.B, $"at the reference: {at}");
        Assert.True(below.B > below.R && below.B > below.G, $"below: {below}");
        Assert.True(above.R > above.G && above.R > above.B, $"above: {above}");
    }
}
