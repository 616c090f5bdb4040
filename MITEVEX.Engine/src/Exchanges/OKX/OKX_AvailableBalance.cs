using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// Buy and sell capacity for the one instrument named by InstId. Both amounts stay null when
    /// absent.
    /// </summary>
    public class OKX_AvailableBalance
    {

        /// <summary>
        /// Instrument ID, e.g. BTC-USDT
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstId { get; set; }
        /// <summary>
        /// Available amount to buy
        /// </summary>
        [JsonPropertyName("availBuy")]
        public decimal? AvailBuy { get; set; }
        /// <summary>
        /// Available amount to sell
        /// </summary>
        [JsonPropertyName("availSell")]
        public decimal? AvailSell { get; set; }

    }
}
