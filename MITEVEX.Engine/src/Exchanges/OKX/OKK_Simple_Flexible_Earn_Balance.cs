using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One flexible earn holding. Rate is taken exactly as sent, with no scaling applied here. All
    /// numbers are nullable, so a missing field stays null, and Timestamp counts milliseconds.
    /// </summary>
    public class OKK_Simple_Flexible_Earn_Balance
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
        /// Earnings amount
        /// </summary>
        [JsonPropertyName("earnings")]
        public decimal? Earnings { get; set; }
        /// <summary>
        /// Subscription apy
        /// </summary>
        [JsonPropertyName("rate")]
        public decimal? Rate { get; set; }

        /// <summary>
        /// Loan amount
        /// </summary>
        [JsonPropertyName("loanAmt")]
        public decimal? LoanAmt { get; set; }
        /// <summary>
        /// Pending amount
        /// </summary>
        [JsonPropertyName("pendingAmt")]
        public decimal? PendingAmt { get; set; }
        /// <summary>
        /// Operation time, millisecond format of Unix timestamp, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("ts")]
        public long? Timestamp { get; set; }
    }
}
