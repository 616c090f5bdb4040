/*
 * Ticket-backed converter that sets up clip-size currencies and steps from the ticket data when
 * built, and sends every sync to the clip-size conversion.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

public class AlgoClipSizeConversionHelper : AlgoTicketDataConversionHelper
{
    public AlgoClipSizeConversionHelper(TicketDataViewModel ticketData) : base(ticketData)
    {
        InitClipSize(ticketData);
    }

    protected override Task SyncValues(string fromCurrency, decimal? fromValue)
    {
        return SyncClipSizeValues(fromCurrency, fromValue);
    }
}
