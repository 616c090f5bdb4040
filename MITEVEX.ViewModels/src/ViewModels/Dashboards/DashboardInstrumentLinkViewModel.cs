using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// One link colour in the dashboard header, following the instrument of its selection: its
/// instrument picker, and the dashboard's preview of the colour while the pointer rests on it.
/// </summary>
public partial class DashboardInstrumentLinkViewModel : ViewModelBase, IDisposable
{
    private readonly IDisposable _subscription;

    public DashboardInstrumentLinkViewModel(InstrumentLinkColor color, InstrumentSelectionService selection,
        DashboardLinkColorPreview colorPreview, ApiKeyWithExchangeSource apiKeyWithExchangeSource,
        DataGridConfigurationManager dataGridConfigurationManager)
    {
        Color = color;
        Selection = selection;
        ColorPreview = colorPreview;
        // Compact, as a header entry: a colour nothing was picked for reads "Select an
        // instrument", and only a colour still restoring its instrument shows as loading.
        InstrumentSelection = new InstrumentSelectionButtonViewModel(selection, apiKeyWithExchangeSource,
            dataGridConfigurationManager, colorPreview.Dashboard) { IsCompact = true };
        _subscription = selection.SelectedInstrumentChanged.Subscribe(_ => OnPropertyChanged(nameof(Symbol)));
    }

    public InstrumentLinkColor Color { get; }

    public InstrumentLinkColor DisplayColor => Color;

    public InstrumentSelectionService Selection { get; }

    public InstrumentSelectionButtonViewModel InstrumentSelection { get; }

    public DashboardLinkColorPreview ColorPreview { get; }

    public string? Symbol => Selection.SelectedInstrument?.Instrument?.SymbolSW;

    public void Dispose()
    {
        _subscription.Dispose();
        InstrumentSelection.Dispose();
    }
}
