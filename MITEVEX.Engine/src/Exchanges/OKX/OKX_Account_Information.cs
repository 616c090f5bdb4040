using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// Account-wide summary with one entry per currency in CurrencyBalances. The list starts empty,
    /// so a reply without details gives an empty list, while an explicit null for details replaces
    /// the list with null. USD totals stay null when absent rather than becoming zero.
    /// </summary>
    public class OKX_Account_Information
    {
        /// <summary>
        /// Update time in milliseconds, null when the reply has no uTime.
        /// </summary>
        [JsonPropertyName("uTime")]
        public long? UnixTimestamp { get; set; }

        /// <summary>
        /// Total USD amount of balance
        /// </summary>
        [JsonPropertyName("totalEq")]
        public decimal? TotalEq { get; set; }
        /// <summary>
        /// Adjusted / Effective equity in USD
        /// </summary>
        [JsonPropertyName("adjEq")]
        public decimal? AdjEq { get; set; }
        /// <summary>
        /// Isolated margin equity in USD
        /// </summary>
        [JsonPropertyName("isoEq")]
        public decimal? IsoEq { get; set; }
        /// <summary>
        /// Cross margin frozen for pending orders in USD
        /// </summary>
        [JsonPropertyName("ordFroz")]
        public decimal? OrdFroz { get; set; }
        /// <summary>
        /// Initial margin requirement in USD
        /// </summary>
        [JsonPropertyName("imr")]
        public decimal? Imr { get; set; }
        /// <summary>
        /// Maintenance margin requirement in USD
        /// </summary>
        [JsonPropertyName("mmr")]
        public decimal? Mmr { get; set; }
        /// <summary>
        /// Notional value of positions in USD
        /// </summary>
        [JsonPropertyName("notionalUsd")]
        public decimal? NotionalUsd { get; set; }
        /// <summary>
        /// Margin Ratio in USD
        /// </summary>
        [JsonPropertyName("mgnRatio")]
        public decimal? MgnRatio { get; set; }

        /// <summary>
        /// Detailed asset information in all currencies
        /// </summary>
        [JsonPropertyName("details")]
        public List<OKX_Currency_Balance> CurrencyBalances { get; set; } = new List<OKX_Currency_Balance>();
    }
}
