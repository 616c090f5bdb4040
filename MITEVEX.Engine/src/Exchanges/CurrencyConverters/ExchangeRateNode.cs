namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    /// <summary>
    /// One tradeable pair of an exchange as an edge of its conversion graph: BaseCurrency converts
    /// to QuoteCurrency at the pair's price and back at its inverse. Where several routes exist,
    /// the one through the higher 24-hour base volume is preferred.
    /// </summary>
    public class ExchangeRateNode
    {
        public ExchangeRateNode(string baseCurrency, string quoteCurrency, bool isInverse = false)
        {
            BaseCurrency = baseCurrency;
            QuoteCurrency = quoteCurrency;
            IsInverse = isInverse;
        }

        public string BaseCurrency { get; }
        public string QuoteCurrency { get; }
        /// <summary>
        /// True when the pair's price is quoted as base per quote, so it is inverted before use.
        /// </summary>
        public bool IsInverse { get; }
        public decimal BaseCurrency24HrVolume { get; set; }

        public override string ToString() => $"{BaseCurrency}/{QuoteCurrency}";
    }
}
