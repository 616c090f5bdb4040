/*
 * A recent trades widget wired for instrument linking. The public constructor creates a local
 * selection service, and the private constructor gives that instance both to the trades content
 * and to the base. The base also receives the shared selection service from the provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
/// <summary>
/// Instrument-link-aware Recent Trades widget.
/// When instruments are linked across widgets (via InstrumentSelectionService),
/// shows the currently selected instrument's trade flow.
/// </summary>
public class LinkRecentTradesWidgetViewModel : InstrumentAwareWidgetViewModel<RecentTradesViewModel>
{
    public LinkRecentTradesWidgetViewModel(IServiceProvider provider)
            : this(provider, new InstrumentSelectionService()) { }
    /// <summary>
    /// The trades content needs only the local selection service; the provider is used only to
    /// fetch the shared service for the base.
    /// </summary>
    private LinkRecentTradesWidgetViewModel(
            IServiceProvider provider,
            InstrumentSelectionService localSelection)
            : base(
                    provider,
                    new RecentTradesViewModel(
                        localSelection),
                    provider.GetRequiredService<InstrumentSelectionService>(),
                    localSelection,
                    "Recent Trades")
    { }
}
