// Stand-in for the host application's SDK: just what the timing-table plug-in calls.
using System;

using TMAnalyzer.Core.Importers;
using TMAnalyzer.Model.Measurements;

namespace TMAnalyzer.Core.Views;

/// <summary>Where the host places a plug-in's view.</summary>
public enum ViewPluginKind { MainTab }

/// <summary>The side of the view the host puts the plug-in's tools on.</summary>
public enum ViewToolSide { SettingsRail }

/// <summary>A view the host loads and shows.</summary>
public interface IViewPlugin
{
    string Id { get; }
    string Title { get; }
    ImporterUiFramework Framework { get; }
    ViewPluginKind Kind { get; }
    ViewToolSide ToolSide { get; }

    /// <summary>The licensed project the host must hold before it shows the view; null when none is needed.</summary>
    string? RequiredLicenseProject { get; }

    /// <summary>Makes the view (for Avalonia, a control) that the host shows.</summary>
    object CreateView(IViewHost host);
}

/// <summary>What the host offers its views: the loaded measurement, its navigation and the Gantt chart.</summary>
public interface IViewHost
{
    /// <summary>The loaded measurement; null when none is loaded.</summary>
    Measurement? Measurement { get; }
    event Action MeasurementChanged;

    /// <summary>The hyperperiod the host's navigation is at.</summary>
    int CurrentHyperperiod { get; }
    event Action CurrentHyperperiodChanged;

    /// <summary>Shows the span start–end (ms) of a task in one hyperperiod in the host's Gantt chart.</summary>
    void OpenInGantt(int hyperperiod, int taskId, double start, double end);
}
