/*
 * Wraps a RecentTradesViewModel as an instrument widget titled "Recent Trades", bound to the
 * shared instrument selection.
 */
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;

public class RecentTradesWidgetViewModel(
    RecentTradesViewModel content,
    InstrumentSelectionService instrumentSelection) :
    InstrumentWidgetViewModel<RecentTradesViewModel>(content, instrumentSelection, "Recent Trades");
