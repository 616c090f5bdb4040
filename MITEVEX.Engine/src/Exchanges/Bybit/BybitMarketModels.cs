/*
 * Holds the shapes of Bybit's public REST and stream payloads as read by the market data provider.
 * Most map JSON names through JsonPropertyName and are read with the provider's serializer
 * options; trades, and klines from REST, are instead built by hand from a JsonElement or a row of
 * strings, parsing decimals with the invariant culture. Many fields are nullable because only some
 * categories or some messages carry them. Fields marked JsonIgnore are set by the provider from
 * the message envelope or topic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// One listed symbol of a category. Spot rows carry basePrecision, derivative rows qtyStep,
    /// contractType, settleCoin and the funding interval in minutes.
    /// </summary>
    public class Bybit_Instrument
    {
        /// <summary>
        /// The provider files each instrument under this value in Instruments.
        /// </summary>
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        [JsonPropertyName("contractType")]
        public string? ContractType { get; set; }
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";
        [JsonPropertyName("baseCoin")]
        public string BaseCoin { get; set; } = "";
        [JsonPropertyName("quoteCoin")]
        public string QuoteCoin { get; set; } = "";
        [JsonPropertyName("settleCoin")]
        public string? SettleCoin { get; set; }
        /// <summary>
        /// Nullable because only some rows carry it.
        /// </summary>
        [JsonPropertyName("deliveryTime")]
        public long? DeliveryTime { get; set; }
        /// <summary>
        /// Minutes between fundings; absent on spot rows.
        /// </summary>
        [JsonPropertyName("fundingInterval")]
        public int? FundingInterval { get; set; }
        [JsonPropertyName("priceFilter")]
        public Bybit_PriceFilter PriceFilter { get; set; } = new();
        [JsonPropertyName("lotSizeFilter")]
        public Bybit_LotSizeFilter LotSizeFilter { get; set; } = new();
        /// <summary>
        /// Nullable because only some categories send it.
        /// </summary>
        [JsonPropertyName("leverageFilter")]
        public Bybit_LeverageFilter? LeverageFilter { get; set; }
    }

    public class Bybit_PriceFilter
    {
        [JsonPropertyName("tickSize")]
        public decimal TickSize { get; set; }
    }

    /// <summary>
    /// Spot rows fill BasePrecision and derivative rows QtyStep, so a reader uses whichever is not
    /// null.
    /// </summary>
    public class Bybit_LotSizeFilter
    {
        [JsonPropertyName("basePrecision")]
        public decimal? BasePrecision { get; set; }
        [JsonPropertyName("qtyStep")]
        public decimal? QtyStep { get; set; }
        [JsonPropertyName("minOrderQty")]
        public decimal MinOrderQty { get; set; }
        [JsonPropertyName("maxOrderQty")]
        public decimal? MaxOrderQty { get; set; }
        [JsonPropertyName("maxMktOrderQty")]
        public decimal? MaxMktOrderQty { get; set; }
    }

    public class Bybit_LeverageFilter
    {
        [JsonPropertyName("maxLeverage")]
        public decimal? MaxLeverage { get; set; }
    }

    /// <summary>
    /// A symbol's ticker. The linear and inverse streams send only the fields that changed after
    /// their first message, so every field may be absent.
    /// </summary>
    public class Bybit_Ticker
    {
        /// <summary>
        /// Defaults to "" when a partial stream update leaves it out.
        /// </summary>
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        [JsonPropertyName("lastPrice")]
        public decimal? LastPrice { get; set; }
        [JsonPropertyName("markPrice")]
        public decimal? MarkPrice { get; set; }
        [JsonPropertyName("indexPrice")]
        public decimal? IndexPrice { get; set; }
        [JsonPropertyName("highPrice24h")]
        public decimal? HighPrice24h { get; set; }
        [JsonPropertyName("lowPrice24h")]
        public decimal? LowPrice24h { get; set; }
        [JsonPropertyName("price24hPcnt")]
        public decimal? Price24hPcnt { get; set; }
        [JsonPropertyName("volume24h")]
        public decimal? Volume24h { get; set; }
        [JsonPropertyName("turnover24h")]
        public decimal? Turnover24h { get; set; }
        [JsonPropertyName("openInterest")]
        public decimal? OpenInterest { get; set; }
        [JsonPropertyName("fundingRate")]
        public decimal? FundingRate { get; set; }
        [JsonPropertyName("nextFundingTime")]
        public long? NextFundingTime { get; set; }
        /// <summary>
        /// Best bid and ask come as separate nullable price and size fields.
        /// </summary>
        [JsonPropertyName("bid1Price")]
        public decimal? Bid1Price { get; set; }
        [JsonPropertyName("bid1Size")]
        public decimal? Bid1Size { get; set; }
        [JsonPropertyName("ask1Price")]
        public decimal? Ask1Price { get; set; }
        [JsonPropertyName("ask1Size")]
        public decimal? Ask1Size { get; set; }
    }

    /// <summary>
    /// A book snapshot or delta: levels are [price, size] pairs, and a size of 0 removes the level.
    /// </summary>
    public class Bybit_OrderBook
    {
        /// <summary>
        /// Single-letter names are the stream's; a REST book is read through the same mapping.
        /// </summary>
        [JsonPropertyName("s")]
        public string Symbol { get; set; } = "";
        /// <summary>
        /// Each inner list is [price, size]: index 0 is the price, index 1 the size.
        /// </summary>
        [JsonPropertyName("b")]
        public List<List<decimal>> Bids { get; set; } = [];
        [JsonPropertyName("a")]
        public List<List<decimal>> Asks { get; set; } = [];
        /// <summary>
        /// For stream books the provider overwrites this with the envelope timestamp.
        /// </summary>
        [JsonPropertyName("ts")]
        public long Timestamp { get; set; }
        /// <summary>
        /// Read from "u" in the payload.
        /// </summary>
        [JsonPropertyName("u")]
        public long UpdateId { get; set; }
        /// <summary>
        /// "snapshot" or "delta"; REST books are snapshots.
        /// </summary>
        [JsonIgnore]
        public string Type { get; set; } = "snapshot";
    }

    /// <summary>
    /// One public trade. The stream's one-letter fields differ only in case (s symbol, S side), so
    /// it is read by hand from either shape.
    /// </summary>
    public class Bybit_PublicTrade
    {
        /// <summary>
        /// No JSON mapping; instances come only from FromStream or FromRest.
        /// </summary>
        public string Symbol { get; set; } = "";
        public string TradeId { get; set; } = "";
        public string Side { get; set; } = "";
        public decimal Price { get; set; }
        public decimal Size { get; set; }
        public long Time { get; set; }

        /// <summary>
        /// GetProperty throws KeyNotFoundException if a field is missing; price and size arrive as
        /// strings and decimal.Parse with the invariant culture reads "0.5" the same on any machine
        /// locale, while T is read directly as a JSON number.
        /// </summary>
        public static Bybit_PublicTrade FromStream(JsonElement e) => new()
        {
            Symbol = e.GetProperty("s").GetString() ?? "",
            TradeId = e.GetProperty("i").GetString() ?? "",
            Side = e.GetProperty("S").GetString() ?? "",
            Price = decimal.Parse(e.GetProperty("p").GetString()!, System.Globalization.CultureInfo.InvariantCulture),
            Size = decimal.Parse(e.GetProperty("v").GetString()!, System.Globalization.CultureInfo.InvariantCulture),
            Time = e.GetProperty("T").GetInt64(),
        };

        /// <summary>
        /// The REST shape spells fields out and sends time as a string, hence long.Parse rather
        /// than GetInt64.
        /// </summary>
        public static Bybit_PublicTrade FromRest(JsonElement e) => new()
        {
            Symbol = e.GetProperty("symbol").GetString() ?? "",
            TradeId = e.GetProperty("execId").GetString() ?? "",
            Side = e.GetProperty("side").GetString() ?? "",
            Price = decimal.Parse(e.GetProperty("price").GetString()!, System.Globalization.CultureInfo.InvariantCulture),
            Size = decimal.Parse(e.GetProperty("size").GetString()!, System.Globalization.CultureInfo.InvariantCulture),
            Time = long.Parse(e.GetProperty("time").GetString()!),
        };
    }

    /// <summary>
    /// Stream klines are deserialized through the mappings below; FromRest builds REST rows,
    /// ignoring turnover at index 6, marking every row confirmed, and throwing
    /// ArgumentOutOfRangeException for a row shorter than six entries.
    /// </summary>
    public class Bybit_Kline
    {
        [JsonPropertyName("start")]
        public long Start { get; set; }
        [JsonPropertyName("interval")]
        public string Interval { get; set; } = "";
        [JsonPropertyName("open")]
        public decimal Open { get; set; }
        [JsonPropertyName("high")]
        public decimal High { get; set; }
        [JsonPropertyName("low")]
        public decimal Low { get; set; }
        [JsonPropertyName("close")]
        public decimal Close { get; set; }
        [JsonPropertyName("volume")]
        public decimal Volume { get; set; }
        /// <summary>
        /// True once the candle is closed; REST rows always set it.
        /// </summary>
        [JsonPropertyName("confirm")]
        public bool Confirm { get; set; }
        /// <summary>
        /// Set from the topic or FromRest's argument, since the kline payload is read without it.
        /// </summary>
        [JsonIgnore]
        public string Symbol { get; set; } = "";

        /// <summary>
        /// A REST row: [start, open, high, low, close, volume, turnover] as strings.
        /// </summary>
        public static Bybit_Kline FromRest(string symbol, string interval, List<string> row) => new()
        {
            Symbol = symbol,
            Interval = interval,
            Start = long.Parse(row[0]),
            Open = decimal.Parse(row[1], System.Globalization.CultureInfo.InvariantCulture),
            High = decimal.Parse(row[2], System.Globalization.CultureInfo.InvariantCulture),
            Low = decimal.Parse(row[3], System.Globalization.CultureInfo.InvariantCulture),
            Close = decimal.Parse(row[4], System.Globalization.CultureInfo.InvariantCulture),
            Volume = decimal.Parse(row[5], System.Globalization.CultureInfo.InvariantCulture),
            Confirm = true,
        };
    }

    /// <summary>
    /// One record of GetFundingRateHistory's list.
    /// </summary>
    public class Bybit_FundingRate
    {
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";
        [JsonPropertyName("fundingRate")]
        public decimal FundingRate { get; set; }
        [JsonPropertyName("fundingRateTimestamp")]
        public long FundingRateTimestamp { get; set; }
    }
}
