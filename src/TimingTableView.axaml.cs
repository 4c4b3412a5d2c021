using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace TMAnalyzer.Views.TimingTable.Avalonia;

/// <summary>
/// Avalonia host for the heatmap. The toolbar bindings live in the axaml;
/// the code-behind only does what needs the canvas: hit-testing under the
/// pointer, the context menu's cell and Ctrl+wheel zoom.
/// </summary>
public partial class TimingTableView : UserControl
{
    public TimingTableView()
    {
        InitializeComponent();

        // Hover follows the pointer; the context menu's cell is taken on right-press.
        Canvas.PointerMoved += OnCanvasPointerMoved;
        // Clears the highlight so no cell stays lit after the pointer leaves.
        Canvas.PointerExited += (_, _) => Vm?.Hover(null);
        Canvas.PointerPressed += OnCanvasPointerPressed;
        Canvas.DoubleTapped += OnCanvasDoubleTapped;
        Canvas.PointerWheelChanged += OnCanvasWheel;
        // The view model only does its work while the view is on a visual tree.
        AttachedToVisualTree += (_, _) => Vm?.Activate();
        DetachedFromVisualTree += (_, _) => Vm?.Deactivate();
    }

    private void OnCanvasWheel(object? sender, PointerWheelEventArgs e)
    {
        // Without Control the event is left unhandled, so the ScrollViewer scrolls as usual.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || Vm is null) return;
        // Any non-positive Delta.Y, including zero, zooms out.
        if (e.Delta.Y > 0) Vm.ZoomInCommand.Execute(null);
        else Vm.ZoomOutCommand.Execute(null);
        e.Handled = true;                   // don't also scroll the canvas
    }

    /// <summary>
    /// Null until a TimingTableViewModel is the DataContext; every handler then does nothing.
    /// </summary>
    private TimingTableViewModel? Vm => DataContext as TimingTableViewModel;

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
        => Vm?.Hover(Canvas.HitTest(e.GetPosition(Canvas)));

    /// <summary>
    /// Set on right-press so the context menu's Open in Gantt uses the cell under the pointer when
    /// the menu opened, not where the pointer is at click time; it stays null or stale if the press
    /// missed a cell.
    /// </summary>
    private CellHit? _contextCell;
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(Canvas).Properties.IsRightButtonPressed)
            _contextCell = Canvas.HitTest(e.GetPosition(Canvas));
    }

    private void OnCanvasDoubleTapped(object? sender, TappedEventArgs e)
        => Vm?.OpenInGanttCommand.Execute(Canvas.HitTest(e.GetPosition(Canvas)));
    private void OnOpenInGanttClicked(object? sender, RoutedEventArgs e)
        => Vm?.OpenInGanttCommand.Execute(_contextCell);
}
