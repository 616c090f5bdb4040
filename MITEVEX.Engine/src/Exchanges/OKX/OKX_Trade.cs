using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One public trade. TradeId and Timestamp are plain longs, so a message missing either leaves
    /// 0 there, while Price and Size stay null when absent. Side holds the text buy or sell.
    /// </summary>
    public class OKX_Trade
    {
        /// <summary>
        /// Instrument ID, e.g. BTC-USDT
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstrumentId { get; set; }
        /// <summary>
        /// Trade ID
        /// </summary>
        [JsonPropertyName("tradeId")]
        public long TradeId { get; set; }
        /// <summary>
        /// Trade price
        /// </summary>
        [JsonPropertyName("px")]
        public decimal? Price { get; set; }
        /// <summary>
        /// Trade quantity
        /// </summary>
        [JsonPropertyName("sz")]
        public decimal? Size { get; set; }
        /// <summary>
        /// Trade side, buy: buy, sell: sell
        /// </summary>
        [JsonPropertyName("side")]
        public string Side { get; set; }
        /// <summary>
        /// Trade time. Unix timestamp format in milliseconds, e.g. 1597026383085.
        /// </summary>
        [JsonPropertyName("ts")]
        public long Timestamp { get; set; }
    }
}
