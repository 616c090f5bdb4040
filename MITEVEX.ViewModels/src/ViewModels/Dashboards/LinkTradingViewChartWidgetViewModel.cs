/*
 * A chart widget wired for instrument linking. It builds the chart content view model with a local
 * selection service and services from the provider, then wraps that content in the chart view
 * model that the base hosts. The local service is also passed to the base, together with the
 * provider's shared selection service.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Chart;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
/// <summary>
/// Instrument-link-aware chart widget host that embeds the TradingView chart content.
/// </summary>
public class LinkTradingViewChartWidgetViewModel : InstrumentAwareWidgetViewModel<TradingViewChartViewModel>
{
    public LinkTradingViewChartWidgetViewModel(IServiceProvider provider)
            : this(provider, new InstrumentSelectionService()) { }
    /// <summary>
    /// The content view model is nested inside the chart view model, and one of its constructor
    /// arguments is passed as null. Each GetRequiredService call throws if its service is not
    /// registered.
    /// </summary>
    private LinkTradingViewChartWidgetViewModel(
            IServiceProvider provider,
            InstrumentSelectionService localSelection)
            : base(
                    provider,
                    new TradingViewChartViewModel(
                        new TradingViewChartContentViewModel(
                            localSelection,
                            provider.GetRequiredService<ISubWay>(),
                            provider.GetRequiredService<ISWFunnel>(),
                            provider.GetRequiredService<MITEVEX.ViewModels.Services.OrdersDTOSource>(),
                            provider.GetRequiredService<MITEVEX.ViewModels.Services.PositionsDTOSource>(),
                            provider.GetRequiredService<MITEVEX.ViewModels.Services.PositionCloseCommandService>(),
                            null,
                            provider.GetRequiredService<ITradingViewPersistenceService>())),
                    provider.GetRequiredService<InstrumentSelectionService>(),
                    localSelection,
                    "Chart")
    { }
}
