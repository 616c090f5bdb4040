/*
 * Supplies the formatted text for the chase distance parameter. The constructor passes the ticket
 * data to the base chase-distance setup, the text comes from the shared two-line default format,
 * and unit syncing goes through the base chase-distance sync.
 */
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers
{
    public class AlgoChaseDistanceConversionHelperFormattedValue : AlgoParameterConversionHelperFormattedValue
    {
        public AlgoChaseDistanceConversionHelperFormattedValue(TicketDataViewModel ticketData) : base(ticketData)
        {
            InitChaseDistance(ticketData);
        }

        public override string GetFormattedText()
        {
            return GetDefaultFormattedText();
        }

        protected override Task SyncValues(string fromCurrency, decimal? fromValue)
        {
            return SyncChaseDistance(fromCurrency, fromValue);
        }
    }
}
