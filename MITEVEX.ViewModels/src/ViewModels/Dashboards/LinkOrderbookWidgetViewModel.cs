/*
 * An orderbook widget wired for instrument linking. The public constructor creates a local
 * selection service, and the private constructor passes that same instance to the new orderbook
 * content and to the base. It also passes the shared selection service from the provider and the
 * title.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Orderbook;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
/// <summary>
/// Instrument-link-aware Orderbook widget.
/// </summary>
public class LinkOrderbookWidgetViewModel : InstrumentAwareWidgetViewModel<OrderbookViewModel>
{
    public LinkOrderbookWidgetViewModel(IServiceProvider provider)
            : this(provider, new InstrumentSelectionService()) { }
    /// <summary>
    /// Chaining through this constructor lets one local service be created once and then shared by
    /// the content and the base.
    /// </summary>
    private LinkOrderbookWidgetViewModel(
            IServiceProvider provider,
            InstrumentSelectionService localSelection)
            : base(
                    provider,
                    new OrderbookViewModel(localSelection,
                        provider.GetRequiredService<IClock>()),
                    provider.GetRequiredService<InstrumentSelectionService>(),
                    localSelection,
                    "Orderbook")
    { }
}
