using System;
using System.Collections.Generic;
using System.Linq;

namespace TMAnalyzer.Views.TimingTable.Avalonia;

/// <summary>One job activation, reduced to what the heat map needs.</summary>
public readonly record struct TimingCell(double Netto, double Start, double End);

/// <summary>One hyperperiod row block: its index and the activations it contains.</summary>
public sealed record HyperperiodBlock(int Hyperperiod, TimingCell[] Cells);

/// <summary>
/// Immutable projection of one task's timing data.
/// </summary>
public sealed record TimingTableSnapshot(
    int TaskId,
    string TaskName,
    int CurrentHyperperiod,
    double ReferenceNetto,
    bool ReferenceFromStatistics,
    IReadOnlyList<HyperperiodBlock> Blocks) {
    /// <summary>
    /// NaN reference makes every cell black; the -1 task and hyperperiod values are what Empty
    /// carries instead of real ids.
    /// </summary>
    public static TimingTableSnapshot Empty { get; } = new(
        -1, "", -1, double.NaN, false, Array.Empty<HyperperiodBlock>());

    /// <summary>
    /// The longest block's cell count, not the total; zero with no blocks because Max throws on an
    /// empty sequence.
    /// </summary>
    public int ActivationCount => Blocks.Count == 0 ? 0 : Blocks.Max(b => b.Cells.Length);
}
