using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// An order the exchange acknowledged that recon must see in the account's orders; recon
    /// queries it again up to a limit, counted in NumberOfRefreshAttempts.
    /// </summary>
    public class SWEnsureOrderAddedInfo
    {
        public string ExchangeOrderId { get; set; } = string.Empty;
        public string SymbolExchange { get; set; } = string.Empty;
        public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
        public int NumberOfRefreshAttempts { get; set; }
    }
}
