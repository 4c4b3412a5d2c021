// Stand-in for the host application's SDK: just what the timing-table plug-in calls.
namespace TMAnalyzer.Core.Importers;

/// <summary>The UI framework a plug-in's view is written in.</summary>
public enum ImporterUiFramework { Avalonia }
