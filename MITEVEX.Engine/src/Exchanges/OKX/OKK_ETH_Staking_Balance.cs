using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One staking holding. Amounts and Timestamp are nullable and stay null when absent. Timestamp
    /// counts milliseconds, e.g. 1597026383085 is 1597026383 seconds.
    /// </summary>
    public class OKK_ETH_Staking_Balance
    {
        /// <summary>
        /// Subscription amount
        /// </summary>
        [JsonPropertyName("amt")]
        public decimal? Amt { get; set; }
        /// <summary>
        /// Subscription currency
        /// </summary>
        [JsonPropertyName("ccy")]
        public string Currency { get; set; }
        /// <summary>
        /// Latest interest accrual amount
        /// </summary>
        [JsonPropertyName("latestInterestAccrual")]
        public decimal? LatestInterestAccrual { get; set; }
        /// <summary>
        /// Total interest accrual amount
        /// </summary>
        [JsonPropertyName("totalInterestAccrual")]
        public decimal? TotalInterestAccrual { get; set; }
        /// <summary>
        /// Operation time, millisecond format of Unix timestamp, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("ts")]
        public long? Timestamp { get; set; }
    }
}
