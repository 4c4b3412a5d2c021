/*
 * Provides the Avalonia timing-table main tab, keeping one view model per host and binding it to a
 * new view on each request.
 */
using TMAnalyzer.Core.Importers;
using TMAnalyzer.Core.Views;

namespace TMAnalyzer.Views.TimingTable.Avalonia;

/// <summary>
/// View plugin for the timing-table view.
/// </summary>
public sealed class TimingTableViewPlugin : IViewPlugin
{
    private IViewHost? _host;
    private TimingTableViewModel? _viewModel;


    public string                 Id                    => "TimingTable";
    public string                 Title                 => "Timing table";
    public ImporterUiFramework    Framework             => ImporterUiFramework.Avalonia;
    public ViewPluginKind         Kind                  => ViewPluginKind.MainTab;
    public ViewToolSide           ToolSide              => ViewToolSide.SettingsRail;
    public string?                RequiredLicenseProject => null;


    public object CreateView(IViewHost host)
    {
        // A model is built on first use or when a different host instance is passed; the same host
        // by reference reuses the cached model.
        if (_viewModel is null || !ReferenceEquals(_host, host))
        {
            // The replaced model is detached before the host and model fields are overwritten.
            _viewModel?.Detach();
            _host      = host;
            _viewModel = new TimingTableViewModel(host);
        }

        // Every call returns a separate view instance sharing the cached model.
        return new TimingTableView { DataContext = _viewModel };
    }
}
