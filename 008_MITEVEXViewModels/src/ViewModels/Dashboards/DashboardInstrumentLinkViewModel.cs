using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.Services;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// One link colour in the dashboard header, following the instrument of its selection.
/// </summary>
public partial class DashboardInstrumentLinkViewModel : ViewModelBase, IDisposable
{
    private readonly IDisposable _subscription;

    public DashboardInstrumentLinkViewModel(InstrumentLinkColor color, InstrumentSelectionService selection)
    {
        Color = color;
        Selection = selection;
        _subscription = selection.SelectedInstrumentChanged.Subscribe(_ => OnPropertyChanged(nameof(Symbol)));
    }

    public InstrumentLinkColor Color { get; }

    public InstrumentLinkColor DisplayColor => Color;

    public InstrumentSelectionService Selection { get; }

    public string? Symbol => Selection.SelectedInstrument?.Instrument?.SymbolSW;

    public void Dispose() => _subscription.Dispose();
}
