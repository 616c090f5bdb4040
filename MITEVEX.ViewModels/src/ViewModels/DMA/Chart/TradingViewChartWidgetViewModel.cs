/*
 * Wraps the chart view model as an instrument widget, passing "Chart" and the instrument selection
 * service to the base, and hides the header.
 */
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.DMA.Chart;

public class TradingViewChartWidgetViewModel : InstrumentWidgetViewModel<TradingViewChartViewModel>
{
    public TradingViewChartWidgetViewModel(TradingViewChartViewModel content, InstrumentSelectionService instrumentSelectionService)
        : base(content, instrumentSelectionService, "Chart")
    {
        HeaderVisible = false;
    }
}
