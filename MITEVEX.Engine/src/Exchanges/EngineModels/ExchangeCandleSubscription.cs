namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// A candle stream as the exchange names it: its symbol and its own interval code. Equal values
    /// are the same subscription.
    /// </summary>
    public record ExchangeCandleSubscription
    {
        public string SymbolExchange { get; set; } = string.Empty;
        public string ExchangeSpecificInterval { get; set; } = string.Empty;
    }
}
