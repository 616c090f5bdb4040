using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// Channel arguments. This shape is shared by subscribe requests and by the arg echoed back in
    /// replies. Only the fields a given channel needs are set, and the rest stay null.
    /// </summary>
    public class OKX_WebSocket_Subscription
    {
        /// <summary>
        /// Channel name of WebSocket market data channel
        /// </summary>
        [JsonPropertyName("channel")]
        public string Channel { get; set; }
        /// <summary>
        /// Instrument type, e.g. SPOT
        /// </summary>
        [JsonPropertyName("instType")]
        public string InstrumentType { get; set; }
        /// <summary>
        /// Underlying
        /// Applicable for SPOT, FUTURES, SWAP, OPTION instrument type 
        /// </summary>
        [JsonPropertyName("uly")]
        public string Underlying { get; set; }
        /// <summary>
        /// Instrument ID, e.g. BTC-USDT-SWAP, BTC-USDT, BTC-USDT-200927-5000-C
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstrumentId { get; set; }
        /// <summary>
        /// Margin currency. 
        /// </summary>
        [JsonPropertyName("ccy")]
        public string Currency { get; set; }
    }
}
