/*
 * Wraps a TradeTicketViewModel as a dashboard widget titled "Trade Ticket".
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket;

public class TradeTicketWidgetViewModel(TradeTicketViewModel content)
    : MITEVEX.Core.ViewModels.ViewModels.Dashboards.WidgetViewModel<TradeTicketViewModel>(content, "Trade Ticket")
{
}
