namespace TMAnalyzer.Views.TimingTable.Avalonia;

/// <summary>
/// Result of a cell hit test. Identifies a (hyperperiod, index) position plus the cell payload at
/// that position.
/// </summary>
public sealed record CellHit(int Hyperperiod, int Index, TimingCell Cell);
