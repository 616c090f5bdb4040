namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    /// <summary>
    /// One pair of a converter's graph as the dev tools list it: its key, the instrument whose
    /// price it takes (empty when the bob has none tradeable), and the node's own values.
    /// </summary>
    public record DisplayExchangeRateNode(string Key, string SymbolSW, string BaseCurrency, string QuoteCurrency, bool IsInverse, decimal BaseCurrency24HrVolume);
}
