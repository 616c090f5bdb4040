/*
 * Builds the link dashboard's header from the dashboard's title and from one entry per link colour
 * that the link manager has a selection service for. All entries share one colour preview over the
 * dashboard.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// The link dashboard's header: its title and one entry per link colour, each showing the
/// instrument that colour's selection holds.
/// </summary>
public partial class InstrumentLinkDashboardHeaderViewModel : DashboardHeaderViewModel, IDisposable
{
    private readonly DashboardLinkColorPreview _colorPreview;

    public InstrumentLinkDashboardHeaderViewModel(
        InstrumentLinkDashboardViewModel dashboard,
        InstrumentLinkManager linkManager,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        Title = dashboard.Title;
        ShowInstrumentLinks = true;
        _colorPreview = new DashboardLinkColorPreview(dashboard);
        // Distinct drops enum members that share a value, which GetValues would otherwise list
        // twice.
        foreach (var color in Enum.GetValues<InstrumentLinkColor>().Distinct())
        {
            // A colour for which GetService returns null gets no entry.
            if (linkManager.GetService(color) is { } selection)
                InstrumentLinks.Add(new DashboardInstrumentLinkViewModel(color, selection, _colorPreview,
                    apiKeyWithExchangeSource, dataGridConfigurationManager));
        }
    }

    /// <summary>
    /// False when links are switched off or when no colour produced an entry.
    /// </summary>
    public bool HasInstrumentLinks => ShowInstrumentLinks && InstrumentLinks.Count > 0;

    public void Dispose()
    {
        foreach (var link in InstrumentLinks)
            link.Dispose();
        InstrumentLinks.Clear();
        // The preview is detached from the dashboard only after the entries that hold it are
        // disposed and removed.
        _colorPreview.Dispose();
    }
}
