/*
 * Draws a snapshot's hyperperiod blocks as grids of colored squares, one per activation, stacked
 * top to bottom with each block's hyperperiod number to its left, and maps pointer positions back
 * to cells. MeasureOverride, Render and HitTest each rebuild the same geometry from Inset,
 * LabelWidth, Step (CellSize plus Padding), Columns and BlockGap, so a layout change made in one
 * of them must be made in all three. Each cell's color comes from ColorGradient.BlueToRed, using
 * the cell's netto relative to the snapshot's ReferenceNetto, shaped by Pow.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TMAnalyzer.Views.TimingTable.Avalonia;

public sealed class HeatMapCanvas : Control {
    public static readonly StyledProperty<TimingTableSnapshot> SnapshotProperty =
        AvaloniaProperty.Register<HeatMapCanvas, TimingTableSnapshot>(nameof(Snapshot));

    public static readonly StyledProperty<int> ColumnsProperty =
        AvaloniaProperty.Register<HeatMapCanvas, int>(nameof(Columns), defaultValue: 1);

    public static readonly StyledProperty<double> CellSizeProperty =
        AvaloniaProperty.Register<HeatMapCanvas, double>(nameof(CellSize), defaultValue: 10);

    public static readonly StyledProperty<double> PowProperty =
        AvaloniaProperty.Register<HeatMapCanvas, double>(nameof(Pow), defaultValue: 1);

    private const double Padding = 1;
    private const double LabelWidth = 64;
    private const double BlockGap = 4;
    private const double Inset = 8;

    private static readonly Typeface LabelFace = new("Inter, Segoe UI, sans-serif");
    private static readonly Typeface LabelFaceBold = new("Inter, Segoe UI, sans-serif", FontStyle.Normal, FontWeight.Bold);

    public TimingTableSnapshot Snapshot {
        get => GetValue(SnapshotProperty);
        set => SetValue(SnapshotProperty, value);
    }
    public int Columns {
        get => GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }
    public double CellSize {
        get => GetValue(CellSizeProperty);
        set => SetValue(CellSizeProperty, value);
    }
    public double Pow {
        get => GetValue(PowProperty);
        set => SetValue(PowProperty, value);
    }

    static HeatMapCanvas() {
        // Pow is left out of the measure list because it only changes colors, not size.
        AffectsRender<HeatMapCanvas>(SnapshotProperty, ColumnsProperty, CellSizeProperty, PowProperty);
        AffectsMeasure<HeatMapCanvas>(SnapshotProperty, ColumnsProperty, CellSizeProperty);
    }

    private double Step => CellSize + Padding;

    /// <summary>
    /// Rounds up so a partial last row still counts; 25 cells at 10 columns give 3 rows. Columns
    /// below 1 are treated as 1, so there is no division by zero.
    /// </summary>
    private int RowsOf(HyperperiodBlock block)
        => (int)System.Math.Ceiling(block.Cells.Length / (double)System.Math.Max(1, Columns));

    protected override Size MeasureOverride(Size availableSize) {
        var snapshot = Snapshot;
        if (snapshot is null || snapshot.Blocks.Count == 0)
            return new Size(0, 0);

        var totalRows = snapshot.Blocks.Sum(RowsOf);
        var width = Inset + LabelWidth + System.Math.Max(1, Columns) * Step + Inset;
        // Blocks are separated by BlockGap, so n blocks need n - 1 gaps. With CellSize 10 (step
        // 11) and blocks of 3 and 2 rows, the height is 8 + 55 + 4 + 8 = 75.
        var height = Inset + totalRows * Step + (snapshot.Blocks.Count - 1) * BlockGap + Inset;
        return new Size(width, height);
    }

    public override void Render(DrawingContext ctx) {
        var snapshot = Snapshot;
        if (snapshot is null || snapshot.Blocks.Count == 0)
            return;

        var columns = System.Math.Max(1, Columns);
        var step = Step;
        var size = CellSize;
        var pow = Pow;
        var reference = snapshot.ReferenceNetto;
        // Brushes are cached per color for this pass, so equal colors share one brush instead of
        // allocating one per cell.
        var brushes = new Dictionary<Color, IBrush>();
        var labelBrush = Brushes.Black;

        var top = Inset;
        foreach (var block in snapshot.Blocks) {
            var highlighted = block.Hyperperiod == snapshot.CurrentHyperperiod;
            // Hyperperiod index label, right-aligned.
            var label = new FormattedText(
                block.Hyperperiod.ToString(),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                highlighted ? LabelFaceBold : LabelFace,
                System.Math.Clamp(size + 1, 8, 14),
                labelBrush);
            // The label's right edge sits 6 px left of the grid. It is centered against the first
            // row, using a cell height capped at 14, and is never placed above the block's top.
            ctx.DrawText(label, new Point(Inset + LabelWidth - 6 - label.Width, top + System.Math.Max(0, (System.Math.Min(size, 14) - label.Height) / 2)));

            for (var index = 0; index < block.Cells.Length; index++) {
                var column = index % columns;
                var row = index / columns;
                var cell = block.Cells[index];

                // With no usable reference, percent is NaN, which BlueToRed draws as black. For
                // reference 2 and netto 3: (3 - 2) / 2 / 2 = 0.25.
                var percent = double.IsNaN(reference) || reference <= 0
                    ? double.NaN
                    : (cell.Netto - reference) / reference / 2;
                var color = ColorGradient.BlueToRed(percent, pow);
                if (!brushes.TryGetValue(color, out var brush))
                    brushes[color] = brush = new SolidColorBrush(color);

                // Cells fill row by row; index 7 at 5 columns lands on row 1, column 2.
                ctx.FillRectangle(brush, new Rect(Inset + LabelWidth + column * step, top + row * step, size, size));
            }

            if (highlighted) {
                var rows = RowsOf(block);
                // The frame reaches 2 px beyond the grid on each side. It spans every column even
                // when the last row is partial, and drops one Padding because the final cell has
                // no trailing gap.
                var rect = new Rect(Inset + LabelWidth - 2, top - 2, columns * step - Padding + 4, rows * step - Padding + 4);
                ctx.DrawRectangle(new Pen(Brushes.DimGray, 1), rect);
            }

            top += RowsOf(block) * step + BlockGap;
        }
    }

    /// <summary>
    /// Maps a point in control coordinates to a data cell, or <see langword="null"/> outside
    /// of cells / the gaps between them. It mirrors the layout of <see cref="Render"/>.
    /// </summary>
    public CellHit? HitTest(Point p) {
        var snapshot = Snapshot;
        if (snapshot is null) return null;

        var columns = System.Math.Max(1, Columns);
        var step = Step;
        var size = CellSize;
        var x = p.X - LabelWidth - Inset;
        if (x < 0) return null;

        var column = (int)(x / step);
        // A point in the padding after a cell is a gap. With step 11 and size 10, x = 21.5 gives
        // column 1 at offset 10.5, so the result is null.
        if (column >= columns || x - column * step > size) return null;

        var top = Inset;
        foreach (var block in snapshot.Blocks) {
            var height = RowsOf(block) * step;
            if (p.Y >= top && p.Y < top + height) {
                var row = (int)((p.Y - top) / step);
                if (p.Y - top - row * step > size) return null;

                var index = row * columns + column;
                // A point in the empty tail of a partial last row has no cell.
                return index < block.Cells.Length ? new CellHit(block.Hyperperiod, index, block.Cells[index]) : null;
            }
            top += height + BlockGap;
        }
        return null;
    }
}
