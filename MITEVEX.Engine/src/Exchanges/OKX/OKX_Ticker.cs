using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One ticker snapshot for one instrument, read from the live feed. Prices, sizes and volumes
    /// are nullable, so a field missing from a message stays null instead of reading as zero.
    /// TimeStamp is a plain long, so a message without ts leaves it at 0 rather than null; test for
    /// 0 before using it. It counts milliseconds, e.g. 1597026383085 is 1597026383 seconds and 85
    /// ms. Vol24h counts contracts while VolCcy24h counts currency, so the two are not
    /// interchangeable.
    /// </summary>
    public class OKX_Ticker
    {
        /// <summary>
        /// Instrument type
        /// </summary>
        [JsonPropertyName("instType")]
        public string InstType { get; set; }
        /// <summary>
        /// Instrument ID
        /// </summary>
        [JsonPropertyName("instId")]
        public string InstId { get; set; }
        /// <summary>
        /// Last traded price
        /// </summary>
        [JsonPropertyName("last")]
        public decimal? Last { get; set; }
        /// <summary>
        /// Last traded size. 0 represents there is no trading volume
        /// </summary>
        [JsonPropertyName("lastSz")]
        public decimal? LastSz { get; set; }
        /// <summary>
        /// Best ask price
        /// If there is no bid / ask size (quantity) or bid / ask price, the field returns ""
        /// </summary>
        [JsonPropertyName("askPx")]
        public decimal? AskPx { get; set; }
        /// <summary>
        /// Best ask size
        /// </summary>
        [JsonPropertyName("askSz")]
        public decimal? AskSz { get; set; }
        /// <summary>
        /// Best bid price
        /// If there is no bid / ask size (quantity) or bid / ask price, the field returns ""
        /// </summary>
        [JsonPropertyName("bidPx")]
        public decimal? BidPx { get; set; }
        /// <summary>
        /// Best bid size
        /// </summary>
        [JsonPropertyName("bidSz")]
        public decimal? BidSz { get; set; }
        /// <summary>
        /// Open price in the past 24 hours
        /// </summary>
        [JsonPropertyName("open24h")]
        public decimal? Open24h { get; set; }
        /// <summary>
        /// Highest price in the past 24 hours
        /// </summary>
        [JsonPropertyName("high24h")]
        public decimal? High24h { get; set; }
        /// <summary>
        /// Lowest price in the past 24 hours
        /// </summary>
        [JsonPropertyName("low24h")]
        public decimal? Low24h { get; set; }
        /// <summary>
        /// Trading volume in terms of currency in the past 24 hours
        /// </summary>
        [JsonPropertyName("volCcy24h")]
        public decimal? VolCcy24h { get; set; }
        /// <summary>
        /// Trading volume in terms of contract in the past 24 hours
        /// </summary>
        [JsonPropertyName("vol24h")]
        public decimal? Vol24h { get; set; }
        /// <summary>
        /// Ticker data generation time, Unix timestamp format in milliseconds, e.g. 1597026383085
        /// </summary>
        [JsonPropertyName("ts")]
        public long TimeStamp { get; set; }
        /// <summary>
        /// Open price in the UTC 0 time
        /// </summary>
        [JsonPropertyName("sodUtc0")]
        public decimal? SodUtc0 { get; set; }
        /// <summary>
        /// Open price in the UTC 8 time
        /// </summary>
        [JsonPropertyName("sodUtc8")]
        public decimal? SodUtc8 { get; set; }
    }
}
