using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One currency's entry inside the account details. Amounts are in the currency's own units
    /// unless the name or comment says USD, and each one stays null when the reply leaves it out,
    /// so null means unknown rather than zero. EquityUsd follows from Equity through CoinUsdPrice,
    /// e.g. Equity 2 at CoinUsdPrice 30000 gives 60000. IsolatedMarginEquity is the one equity
    /// figure here stated not to be converted to USD. Liabilities and the other liability fields
    /// are positive numbers even though they count against the balance.
    /// </summary>
    public class OKX_Currency_Balance
    {
        /// <summary>
        /// Available balance
        /// </summary>
        [JsonPropertyName("availBal")]
        public decimal? AvailableBalance { get; set; }
        /// <summary>
        /// Available balance of trading account
        /// </summary>
        [JsonPropertyName("availEq")]
        public decimal? AvailableEquity { get; set; }
        /// <summary>
        /// Currency
        /// </summary>
        [JsonPropertyName("ccy")]
        public string Currency { get; set; }
        /// <summary>
        /// Cash balance
        /// </summary>
        [JsonPropertyName("cashBal")]
        public decimal? CashBalance { get; set; }
        /// <summary>
        /// Unix timestamp for the account information update time.
        /// </summary>
        [JsonPropertyName("uTime")]
        public long? UnixTimestamp { get; set; }
        /// <summary>
        /// Discount equity of the currency in total equity of account converted to USD.
        /// </summary>
        [JsonPropertyName("disEq")]
        public decimal? DiscountEquity { get; set; }
        /// <summary>
        /// Equity of currency
        /// </summary>
        [JsonPropertyName("eq")]
        public decimal? Equity { get; set; }
        /// <summary>
        /// Equity in USD of currency
        /// </summary>
        [JsonPropertyName("eqUsd")]
        public decimal? EquityUsd { get; set; }
        /// <summary>
        /// Frozen balance
        /// </summary>
        [JsonPropertyName("frozenBal")]
        public decimal? FrozenBalance { get; set; }
        /// <summary>
        /// Accrued interest that has not been settled
        /// </summary>
        [JsonPropertyName("interest")]
        public decimal? Interest { get; set; }
        /// <summary>
        /// Isolated margin equity of current currency
        /// The sum of all isolated positions and funding amount for a specific currency
        /// This value is not converted to USD
        /// </summary>
        [JsonPropertyName("isoEq")]
        public decimal? IsolatedMarginEquity { get; set; }
        /// <summary>
        /// Liabilities of currency. It is a positive value, e.g. “21625.64”
        /// This value is updated every hour
        /// It stays unchanged when the borrowed currency is repaid.
        /// </summary>
        [JsonPropertyName("liab")]
        public decimal? Liabilities { get; set; }
        /// <summary>
        /// The maximum loan of currency
        /// </summary>
        [JsonPropertyName("maxLoan")]
        public decimal? MaxLoan { get; set; }
        /// <summary>
        /// Margin ratio of currency
        /// </summary>
        [JsonPropertyName("mgnRatio")]
        public decimal? MarginRatio { get; set; }
        /// <summary>
        /// Notional leverage of currency
        /// </summary>
        [JsonPropertyName("notionalLever")]
        public decimal? NotionalLeverage { get; set; }
        /// <summary>
        /// Cross margin frozen for open orders
        /// Applicable to Multi-currency margin and Portfolio margin
        /// </summary>
        [JsonPropertyName("ordFrozen")]
        public decimal? OrderFrozenMargin { get; set; }
        /// <summary>
        /// Read as a nullable decimal like the other amounts, and null when absent.
        /// </summary>
        [JsonPropertyName("twap")]
        public decimal? Twap { get; set; }
        /// <summary>
        /// Unrealized profit and loss of currency
        /// Positive number means profit
        /// Negative number means loss
        /// </summary>
        [JsonPropertyName("upl")]
        public decimal? UnrealizedProfitAndLoss { get; set; }
        /// <summary>
        /// Liabilities due to Unrealized loss of currency, e.g. “0.000009434712389138”
        /// </summary>
        [JsonPropertyName("uplLiab")]
        public decimal? UnrealizedLossLiabilities { get; set; }
        /// <summary>
        /// Cross liabilities of currency,
        /// e.g. “0.000009434712389138”
        /// </summary>
        [JsonPropertyName("crossLiab")]
        public decimal? CrossLiabilities { get; set; }
        /// <summary>
        /// Isolated liabilities of currency,
        /// e.g. “0.000009434712389138”
        /// </summary>
        [JsonPropertyName("isoLiab")]
        public decimal? IsolatedLiabilities { get; set; }
        /// <summary>
        /// The index price of currency used to calculate the USD value of crossLiab, imr, mmr, eq, etc.
        /// </summary>
        [JsonPropertyName("coinUsdPrice")]
        public decimal? CoinUsdPrice { get; set; }

    }
}
