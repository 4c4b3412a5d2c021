/*
 * Runs the timing table's heat-map canvas in a headless window drawn by Skia, so tests can read
 * real pixels. Each test shows the view for a one-task measurement, then checks cell colours, the
 * contrast exponent, zoom bounds, hit testing and the routes to the host's Gantt chart. Pointer
 * input and captured frames use window coordinates, so canvas points are mapped into them first.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;

using Xunit;

using TMAnalyzer.Views.TimingTable.Avalonia;

namespace TimingTableTests;

public class HeatMapTests
{
    /// <summary>
    /// Task 7 in 40 ms hyperperiods: hyperperiod 0 has four activations, 1 has three; the median
    /// netto, 1 ms, is the reference.
    /// </summary>
    private static TestHost Host() => new() { Measurement = TestHost.Csv("hyperperiod,40", "task,7,T,10",
        "act,0,7,0,1,1", "act,0,7,10,11,0.2", "act,0,7,20,23,2.8", "act,0,7,30,31,1",
        "act,1,7,40,41,1", "act,1,7,50,51,1", "act,1,7,60,61.5,1.5") };

    private static async Task<(Window Window, TimingTableViewModel Vm, HeatMapCanvas Canvas, Func<double, double, Point> At)> Show(TestHost host)
    {
        var (window, view, vm) = await host.Show();
        var canvas = view.FindControl<HeatMapCanvas>("Canvas")!;
        // Canvas points in window coordinates. Cells: inset 8 and label 64 to the left, 10 px
        // cells 11 px apart, hyperperiod 1's row 4 px below hyperperiod 0's.
        return (window, vm, canvas, (x, y) => canvas.TranslatePoint(new Point(x, y), window)!.Value);
    }

    [AvaloniaFact]
    public async Task RenderedCells_AtReferenceGreen_FasterBlue_SlowerRed()
    {
        var (window, _, _, at) = await Show(Host());
        var frame = window.CaptureRenderedFrame()!;
        Color Cell(int index)
        {
            // Centre of the index-th cell in hyperperiod 0's row: x = 8 + 64 + 11·index + 5 and y
            // = 8 + 5. Cells 0, 1 and 2 hold netto 1, 0.2 and 2.8 ms against the 1 ms reference.
            var p = at(77 + 11 * index, 13);
            using var fb = frame.Lock();
            // Four bytes a pixel. The format check reads R, G and B from channels 0 to 2 for RGBA
            // and in reverse order otherwise.
            byte At(int channel) => Marshal.ReadByte(fb.Address, (int)p.Y * fb.RowBytes + (int)p.X * 4 + channel);
            return fb.Format == PixelFormat.Rgba8888 ? Color.FromRgb(At(0), At(1), At(2)) : Color.FromRgb(At(2), At(1), At(0));
        }

        var (reference, faster, slower) = (Cell(0), Cell(1), Cell(2));
        Assert.True(reference.G > reference.R && reference.G > reference.B, $"at the reference: {reference}");
        Assert.True(faster.B > faster.R && faster.B > faster.G, $"faster: {faster}");
        Assert.True(slower.R > slower.G && slower.R > slower.B, $"slower: {slower}");
    }

    [AvaloniaFact]
    public async Task Contrast_SetsThePowTheCanvasDrawsWith()
    {
        var (_, vm, canvas, _) = await Show(Host());
        foreach (var (contrast, pow) in new[] { (0, 0.4), (3, 3.0), (6, 12.0) })
        {
            // Pow is checked straight after the setter, with no settling, so the new contrast
            // reaches the canvas at once.
            vm.Contrast = contrast;
            Assert.Equal(pow, canvas.Pow);
        }
    }

    [AvaloniaFact]
    public async Task Zoom_StepsCellSizeWithinBounds_CtrlWheelZooms_PlainWheelDoesNot()
    {
        var (window, vm, canvas, at) = await Show(Host());
        // One step from the starting 10 px gives 12. Twenty more steps either way stop at the
        // bounds 40 and 2.
        vm.ZoomInCommand.Execute(null);
        Assert.Equal(12, canvas.CellSize);
        for (int i = 0; i < 20; i++) vm.ZoomInCommand.Execute(null);
        Assert.Equal(40, vm.CellSize);
        for (int i = 0; i < 20; i++) vm.ZoomOutCommand.Execute(null);
        Assert.Equal(2, vm.CellSize);

        // At 2 px the first cell spans 72–74 by 8–10, so (73, 9) is on it. A plain wheel leaves
        // the size alone; with Control, one notch up or down moves one step.
        window.MouseWheel(at(73, 9), new Vector(0, 1));
        Assert.Equal(2, vm.CellSize);
        window.MouseWheel(at(73, 9), new Vector(0, 1), RawInputModifiers.Control);
        Assert.Equal(4, vm.CellSize);
        window.MouseWheel(at(73, 9), new Vector(0, -1), RawInputModifiers.Control);
        Assert.Equal(2, vm.CellSize);
    }

    [AvaloniaFact]
    public async Task HitTest_MapsCells_MissesLabelsPaddingGapsAndEmptySlots_HoverFollowsPointer()
    {
        var (window, vm, canvas, at) = await Show(Host());
        // HitTest takes canvas coordinates. x 99 is column (99 − 72) / 11 = 2 and y 28 is
        // hyperperiod 1's row, whose third activation has netto 1.5 and runs from 60 to 61.5 ms.
        Assert.Equal(new CellHit(1, 2, new TimingCell(1.5, 60, 61.5)), canvas.HitTest(new Point(99, 28)));
        Assert.Null(canvas.HitTest(new Point(40, 13)));   // label
        Assert.Null(canvas.HitTest(new Point(82.5, 13))); // padding right of a cell
        Assert.Null(canvas.HitTest(new Point(77, 18.5))); // padding below a cell
        Assert.Null(canvas.HitTest(new Point(77, 21)));   // gap between hyperperiods
        // Hyperperiod 1 has only three activations, so its fourth slot (x 105–115) holds nothing.
        Assert.Null(canvas.HitTest(new Point(110, 28)));  // empty slot of the last row

        window.MouseMove(at(99, 28));
        Assert.Equal("Hyperperiod: 1 / Activation: 2 / Netto: 1.500 ms / Start: 60.000 ms", vm.HoverText);
        window.MouseMove(new Point(700, 500));
        Assert.Equal("", vm.HoverText);
    }

    [AvaloniaFact]
    public async Task OpenInGantt_OnDoubleTapAndContextMenu_MissCallsNothing()
    {
        var host = Host();
        var (window, _, canvas, at) = await Show(host);
        void DoubleClick(Point p)
        {
            // Two press–release pairs in a row make the double tap.
            for (int i = 0; i < 2; i++) { window.MouseDown(p, MouseButton.Left); window.MouseUp(p, MouseButton.Left); }
        }
        void ContextMenu(Point p)
        {
            // The right click opens the canvas's menu. Its first item is then clicked by raising
            // the event directly, and the menu is closed before the next call.
            window.MouseDown(p, MouseButton.Right);
            window.MouseUp(p, MouseButton.Right);
            ((MenuItem)canvas.ContextMenu!.Items[0]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            canvas.ContextMenu.Close();
        }

        // The misses are on the hyperperiod labels: only drawn content takes the pointer. They come
        // first, so the hits' clicks don't drift past the double-click time while code is compiled.
        DoubleClick(at(63, 13));
        // Column (88 − 72) / 11 = 1 of hyperperiod 0 is its second activation, 10 to 11 ms.
        DoubleClick(at(88, 13));
        ContextMenu(at(63, 28));
        ContextMenu(at(99, 28));
        // Only the two hits reached the host, in order.
        Assert.Equal(new[] { "0 7 10-11", "1 7 60-61.5" }, host.Gantt);
    }
}
