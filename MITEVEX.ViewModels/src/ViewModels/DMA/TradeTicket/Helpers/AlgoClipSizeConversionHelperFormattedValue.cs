/*
 * Supplies the formatted text for the clip size parameter. It runs the base clip-size setup with
 * the ticket data, uses the shared default two-line text, and routes unit syncing through the base
 * clip-size sync. The number-of-clips helper derives from it.
 */
using System.Reactive.Linq;
using MITEVEX.Models.EngineModels;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers
{
    public class AlgoClipSizeConversionHelperFormattedValue : AlgoParameterConversionHelperFormattedValue
    {
        public AlgoClipSizeConversionHelperFormattedValue(TicketDataViewModel ticketData) : base(ticketData)
        {
            InitClipSize(ticketData);
        }

        public override string GetFormattedText()
        {
            return GetDefaultFormattedText();
        }

        protected override Task SyncValues(string fromCurrency, decimal? fromValue)
        {
            return SyncClipSizeValues(fromCurrency, fromValue);
        }
    }
}
