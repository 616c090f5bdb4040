/*
 * Holds the types that the exchange's info replies and websocket frames are read into, and that
 * outgoing socket requests are written from. They cover spot and perp listings with margin tables,
 * market context, trades, books, candles, funding, status and account balances. Most are plain
 * mappings by JSON name. A few compute values from raw JSON: the margin table map, the
 * subscription inside an already-subscribed notice, and candles, which a dedicated converter reads
 * field by field. Socket requests produce their own text through Json rather than being serialized
 * whole.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;

namespace MITEVEX.Engine.Exchanges.HyperLiquid
{
    /// <summary>
    /// A builder-deployed perp dex; the first entry of the list (the default dex) is null.
    /// </summary>
    public class HyperliquidDex
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("full_name")] public string FullName { get; set; } = "";
        /// <summary>
        /// Not read from JSON; it is set after the list is loaded.
        /// </summary>
        [JsonIgnore] public int Index { get; set; }
    }

    public class HyperLiquidSpotToken
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("szDecimals")] public int SzDecimals { get; set; }
        [JsonPropertyName("weiDecimals")] public int WeiDecimals { get; set; }
        [JsonPropertyName("index")] public int Index { get; set; }
        [JsonPropertyName("tokenId")] public string TokenId { get; set; } = "";
        [JsonPropertyName("isCanonical")] public bool IsCanonical { get; set; }
    }

    public class HyperLiquidSpotUniverse
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        /// <summary>
        /// Integer token references; each token in the same reply's token list carries an Index.
        /// </summary>
        [JsonPropertyName("tokens")] public List<int> Tokens { get; set; } = [];
        [JsonPropertyName("index")] public int Index { get; set; }
        [JsonPropertyName("isCanonical")] public bool IsCanonical { get; set; }
    }

    public class HyperLiquidSpotInstrumentResponse
    {
        [JsonPropertyName("tokens")] public List<HyperLiquidSpotToken> Tokens { get; set; } = [];
        [JsonPropertyName("universe")] public List<HyperLiquidSpotUniverse> Universe { get; set; } = [];
    }

    public class HyperLiquidPerpUniverse
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("szDecimals")] public int SzDecimals { get; set; }
        [JsonPropertyName("maxLeverage")] public int MaxLeverage { get; set; }
        [JsonPropertyName("marginTableId")] public int MarginTableId { get; set; }
        [JsonPropertyName("onlyIsolated")] public bool OnlyIsolated { get; set; }
        /// <summary>
        /// Nullable, so a listing without the field reads as null rather than false.
        /// </summary>
        [JsonPropertyName("isDelisted")] public bool? IsDelisted { get; set; }
        /// <summary>
        /// Neither of these is read from the universe entry; the collateral token arrives once at
        /// the response level.
        /// </summary>
        [JsonIgnore] public int Index { get; set; }
        [JsonIgnore] public int CollateralToken { get; set; }
    }

    public class MarginTableDetails
    {
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("marginTiers")] public List<MarginTier> MarginTiers { get; set; } = [];
    }

    public class MarginTier
    {
        [JsonPropertyName("lowerBound")] public decimal LowerBound { get; set; }
        [JsonPropertyName("maxLeverage")] public int MaxLeverage { get; set; }
    }

    /// <summary>
    /// The perp listing: its universe, the collateral token and the margin tables, which arrive as
    /// [id, table] pairs.
    /// </summary>
    public class HyperLiquidPerpInstrumentResponse
    {
        [JsonPropertyName("universe")] public List<HyperLiquidPerpUniverse> Universe { get; set; } = [];
        [JsonPropertyName("collateralToken")] public int CollateralToken { get; set; }
        /// <summary>
        /// Each entry is a two-element array, kept raw here and unpacked by MarginTables.
        /// </summary>
        [JsonPropertyName("marginTables")] public List<JsonElement> MarginTablePairs { get; set; } = [];
        /// <summary>
        /// Rebuilt on every read: [[50, {"description": "x", "marginTiers": [...]}]] yields a map
        /// from 50 to the parsed table. A duplicate id makes ToDictionary throw, and so does an
        /// entry with fewer than two elements, so a caller that reads it often should keep the
        /// result.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, MarginTableDetails> MarginTables => MarginTablePairs.ToDictionary(p => p[0].GetInt32(), p => p[1].Deserialize<MarginTableDetails>(SWSerializer.DefaultOptions)!);
    }

    public class HyperLiquidAssetContext
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("dayNtlVlm")] public decimal? DayNotionalVolume { get; set; }
        [JsonPropertyName("funding")] public decimal? Funding { get; set; }
        /// <summary>
        /// Unlike the other prices, mark price is not nullable, so a missing value reads as 0.
        /// </summary>
        [JsonPropertyName("markPx")] public decimal MarkPrice { get; set; }
        [JsonPropertyName("openInterest")] public decimal? OpenInterest { get; set; }
        [JsonPropertyName("oraclePx")] public decimal? OraclePrice { get; set; }
        [JsonPropertyName("prevDayPx")] public decimal? PreviousDayPrice { get; set; }
        [JsonPropertyName("midPx")] public decimal? MidPrice { get; set; }
    }

    public class HyperLiquidAssetContextMessage
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        /// <summary>
        /// Starts as an empty context, so a frame without ctx still gives a non-null value.
        /// </summary>
        [JsonPropertyName("ctx")] public HyperLiquidAssetContext AssetContext { get; set; } = new();
    }

    public class HyperLiquidTrade
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("side")] public string Side { get; set; } = "";
        [JsonPropertyName("px")] public decimal Price { get; set; }
        [JsonPropertyName("sz")] public decimal Size { get; set; }
        [JsonPropertyName("time")] public long Time { get; set; }
        [JsonPropertyName("tid")] public long TradeId { get; set; }
    }

    public class HyperLiquidOrderbookLevel
    {
        [JsonPropertyName("px")] public decimal Price { get; set; }
        [JsonPropertyName("sz")] public decimal Size { get; set; }
        [JsonPropertyName("n")] public int Count { get; set; }
    }

    /// <summary>
    /// Bids then asks. The significant figures and the fast flag are those the subscription asked
    /// for; the socket writes them on.
    /// </summary>
    public class HyperLiquidOrderbookMessage
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("time")] public long Time { get; set; }
        [JsonPropertyName("levels")] public List<List<HyperLiquidOrderbookLevel>> Levels { get; set; } = [];
        [JsonPropertyName("nSigFigs")] public int SignificantFigures { get; set; }
        [JsonPropertyName("fast")] public bool Fast { get; set; }
    }

    public class HyperLiquidBBO
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("time")] public long Time { get; set; }
        [JsonPropertyName("bbo")] public List<HyperLiquidOrderbookLevel> Levels { get; set; } = [];
    }

    /// <summary>
    /// A candle: t open and T close time, s coin, i interval, o c h l prices, v volume, n trades.
    /// Read by hand, since its field names differ only in case.
    /// </summary>
    [JsonConverter(typeof(HyperliquidCandleDataConverter))]
    public class HyperliquidCandleData
    {
        public long OpenTime { get; set; }
        public long CloseTime { get; set; }
        public string Symbol { get; set; } = "";
        public string Interval { get; set; } = "";
        public decimal? OpenPrice { get; set; }
        public decimal? ClosePrice { get; set; }
        public decimal? HighPrice { get; set; }
        public decimal? LowPrice { get; set; }
        public decimal? Volume { get; set; }
        public long TradeCount { get; set; }
    }

    public class HyperliquidCandleDataConverter : JsonConverter<HyperliquidCandleData>
    {
        /// <summary>
        /// Parses the whole candle object into a document and reads each field by its exact,
        /// case-sensitive name. GetProperty throws on a missing field, so a candle lacking any of
        /// them fails to read.
        /// </summary>
        public override HyperliquidCandleData Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var e = JsonDocument.ParseValue(ref reader).RootElement;
            // Prices and volume may arrive as strings or numbers: "101.5" and 101.5 both give
            // 101.5m. Strings are parsed with the invariant culture, so the decimal point reads
            // the same in every locale. D never returns null, so the nullable price fields always
            // get a value.
            decimal D(string name) => e.GetProperty(name) is var v && v.ValueKind == JsonValueKind.String ? decimal.Parse(v.GetString()!, System.Globalization.CultureInfo.InvariantCulture) : v.GetDecimal();
            return new HyperliquidCandleData
            {
                OpenTime = e.GetProperty("t").GetInt64(),
                CloseTime = e.GetProperty("T").GetInt64(),
                Symbol = e.GetProperty("s").GetString() ?? "",
                Interval = e.GetProperty("i").GetString() ?? "",
                OpenPrice = D("o"),
                ClosePrice = D("c"),
                HighPrice = D("h"),
                LowPrice = D("l"),
                Volume = D("v"),
                TradeCount = e.GetProperty("n").GetInt64(),
            };
        }

        /// <summary>
        /// Writes the same one-letter names that Read expects, so a written candle reads back to
        /// the same values.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, HyperliquidCandleData value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, new { t = value.OpenTime, T = value.CloseTime, s = value.Symbol, i = value.Interval, o = value.OpenPrice, c = value.ClosePrice, h = value.HighPrice, l = value.LowPrice, v = value.Volume, n = value.TradeCount });
    }

    public class HyperliquidCandleRequest
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("interval")] public string Interval { get; set; } = "";
        [JsonPropertyName("startTime")] public long StartTime { get; set; }
        [JsonPropertyName("endTime")] public long? EndTime { get; set; }
    }

    public class HyperLiquidHistoricalFunding
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("fundingRate")] public decimal FundingRate { get; set; }
        [JsonPropertyName("premium")] public decimal Premium { get; set; }
        [JsonPropertyName("time")] public long Time { get; set; }
    }

    public class HyperliquidStatus
    {
        [JsonPropertyName("time")] public long Time { get; set; }
        /// <summary>
        /// Kept as raw elements; nothing here reads their contents.
        /// </summary>
        [JsonPropertyName("specialStatuses")] public List<JsonElement>? Statuses { get; set; }
    }

    public class HyperLiquidSocketMessageBase
    {
        [JsonPropertyName("channel")] public string Channel { get; set; } = "";
    }

    public class HyperLiquidSocketMessageWithData<T> : HyperLiquidSocketMessageBase
    {
        /// <summary>
        /// For frames whose data is a single object; the list variant below is for frames whose
        /// data is an array.
        /// </summary>
        [JsonPropertyName("data")] public T Data { get; set; } = default!;
    }

    public class HyperLiquidSocketMessageWithDataList<T> : HyperLiquidSocketMessageBase
    {
        [JsonPropertyName("data")] public List<T> Data { get; set; } = [];
    }

    /// <summary>
    /// What a subscription names: its type and the coin, user, dex, interval, significant figures
    /// and fast flag it applies to. Unset fields are not sent.
    /// </summary>
    public class HyperLiquidWebsocketPayload
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("coin")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Coin { get; set; }
        [JsonPropertyName("user")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? User { get; set; }
        [JsonPropertyName("dex")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Dex { get; set; }
        [JsonPropertyName("interval")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Interval { get; set; }
        [JsonPropertyName("nSigFigs")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? NSigFigs { get; set; }
        [JsonPropertyName("fast")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? Fast { get; set; }
    }

    public class HyperLiquidWebSocketSubscriptionRequest : BosSocketRequestBase
    {
        /// <summary>
        /// The request type defaults to Other when none is given.
        /// </summary>
        public HyperLiquidWebSocketSubscriptionRequest() : base(BosSocketRequestType.Other)
        {
        }

        public HyperLiquidWebSocketSubscriptionRequest(BosSocketRequestType requestType) : base(requestType)
        {
        }

        [JsonPropertyName("method")] public string Method { get; set; } = "";
        [JsonPropertyName("subscription")] public HyperLiquidWebsocketPayload Subscription { get; set; } = new();
        /// <summary>
        /// Only the method and the subscription are written, none of the base fields. Method
        /// "subscribe" with Type "trades" and Coin "ETH" gives
        /// {"method":"subscribe","subscription":{"type":"trades","coin":"ETH"}}, with the null
        /// fields left out.
        /// </summary>
        [JsonIgnore] public override string Json => SWSerializer.Serialize(new { method = Method, subscription = Subscription });
    }

    public class HyperLiquidPing(BosSocketRequestType requestType) : BosSocketRequestBase(requestType)
    {
        /// <summary>
        /// Every ping sends the same fixed text.
        /// </summary>
        [JsonIgnore] public override string Json => "{\"method\":\"ping\"}";
    }

    public class HyperLiquidPostResponseJustId
    {
        [JsonPropertyName("id")] public long ID { get; set; }
    }

    /// <summary>
    /// "Already subscribed: {...}" or "Already unsubscribed: {...}", with the subscription read
    /// back from the text.
    /// </summary>
    public class HyperLiquidAlreadySubscribedMessage : HyperLiquidSocketMessageBase
    {
        /// <summary>
        /// Plain text, not an object: the notice followed by the subscription as JSON.
        /// </summary>
        [JsonPropertyName("data")] public string Data { get; set; } = "";

        /// <summary>
        /// Parsed on every read from the first brace to the end. For Already subscribed:
        /// {"type":"trades","coin":"ETH"} it yields Type "trades" and Coin "ETH"; text with no
        /// brace gives null.
        /// </summary>
        [JsonIgnore]
        public HyperLiquidWebsocketPayload? SubscriptionPayload
            => Data.IndexOf('{') is int start and >= 0 ? SWSerializer.Deserialize<HyperLiquidWebsocketPayload>(Data[start..]) : null;
    }

    public class HyperLiquidErrorResponse
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        /// <summary>
        /// The response field is read through JsonScalarAsStringConverter rather than as a plain
        /// string.
        /// </summary>
        [JsonPropertyName("response")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string ErrorMessage { get; set; } = "";
    }

    public class HyperLiquidHTTPError
    {
        /// <summary>
        /// Read through the same converter as the error response's message.
        /// </summary>
        [JsonPropertyName("response")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string Response { get; set; } = "";
    }

    /// <summary>
    /// The perp account of a wallet: its margin summary.
    /// </summary>
    public class HyperLiquidClearinghouseState
    {
        /// <summary>
        /// Starts as an empty summary, so a reply without marginSummary leaves AccountValue at 0.
        /// </summary>
        [JsonPropertyName("marginSummary")] public HyperLiquidMarginSummary MarginSummary { get; set; } = new();
        [JsonPropertyName("time")] public long Time { get; set; }
    }

    public class HyperLiquidMarginSummary
    {
        [JsonPropertyName("accountValue")] public decimal AccountValue { get; set; }
    }

    /// <summary>
    /// The spot account of a wallet: its balance of each token.
    /// </summary>
    public class HyperLiquidSpotClearinghouseState
    {
        [JsonPropertyName("balances")] public List<HyperLiquidSpotBalance> Balances { get; set; } = [];
    }

    public class HyperLiquidSpotBalance
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("total")] public decimal Total { get; set; }
        [JsonPropertyName("hold")] public decimal Hold { get; set; }
    }
}
