/*
 * A trade ticket widget wired for instrument linking. It creates a local selection service and
 * shares it between the new ticket content and the base, which also receives the provider's shared
 * selection service. The ticket's other dependencies are resolved from the provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;
using MITEVEX.WebService.Models;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
/// <summary>
/// Instrument-link-aware TradeTicket widget.
/// </summary>
public class LinkTradeTicketWidgetViewModel : InstrumentAwareWidgetViewModel<TradeTicketViewModel>
{
    public LinkTradeTicketWidgetViewModel(IServiceProvider provider)
            : this(provider, new InstrumentSelectionService()) { }
    /// <summary>
    /// The ticket is built with tradingViewPreview set to null, and each resolved service throws
    /// from GetRequiredService if it is not registered.
    /// </summary>
    private LinkTradeTicketWidgetViewModel(
            IServiceProvider provider,
            InstrumentSelectionService localSelection)
            : base(
                    provider,
                    new TradeTicketViewModel(
                        provider.GetRequiredService<IExecutionAlgoHelper>(),
                        localSelection,
                        provider.GetRequiredService<MITEVEX.ViewModels.Services.UIAutomationRepresentationSource>(),
                        provider.GetRequiredService<VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager>(),
                        tradingViewPreview: null),
                    provider.GetRequiredService<InstrumentSelectionService>(),
                    localSelection,
                    "Trade Ticket")
    { }
}
