/*
 * Maps Kraken spot data into engine types in two ways. REST replies are bound by System.Text.Json
 * through their JsonPropertyName attributes, starting from the KrakenSpotResponse envelope. Socket
 * frames are JSON arrays read by hand. Each message constructor takes the frame, pulls the pair
 * and channel name from its last two elements through KrakenSpotFrame, and reads its data by
 * position. The flat REST ticker can be turned into the socket ticker and spread shapes, so both
 * feeds end in the same types. The subscription request classes build the outgoing JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    /// <summary>
    /// The REST envelope: errors as texts, and the result.
    /// </summary>
    public class KrakenSpotResponse<T>
    {
        /// <summary>
        /// Starts empty, so a reply with no error key reads as no errors. The requestor treats any
        /// text here as a failure, even under status 200.
        /// </summary>
        [JsonPropertyName("error")] public List<string> Error { get; set; } = [];
        [JsonPropertyName("result")] public T Result { get; set; } = default!;
    }

    public class KrakenSpotAssetInfo
    {
        [JsonPropertyName("aclass")] public string AssetClass { get; set; } = "";
        [JsonPropertyName("altname")] public string AlternateName { get; set; } = "";
        [JsonPropertyName("decimals")] public int Decimals { get; set; }
        [JsonPropertyName("display_decimals")] public int DisplayDecimals { get; set; }
    }

    public class KrakenSpotAsset : KrakenSpotAssetInfo
    {
        public string AssetName { get; set; } = "";
    }

    public class KrakenSpotTradeableAssetInfo
    {
        [JsonPropertyName("altname")] public string AlternateName { get; set; } = "";
        [JsonPropertyName("wsname")] public string WebSocketPairName { get; set; } = "";
        [JsonPropertyName("aclass_base")] public string AssetClassBase { get; set; } = "";
        [JsonPropertyName("base")] public string Base { get; set; } = "";
        [JsonPropertyName("aclass_quote")] public string AssetClassQuote { get; set; } = "";
        [JsonPropertyName("quote")] public string Quote { get; set; } = "";
        [JsonPropertyName("pair_decimals")] public int PairDecimals { get; set; }
        [JsonPropertyName("lot_decimals")] public int LotDecimals { get; set; }
        [JsonPropertyName("lot_multiplier")] public int LotMultiplier { get; set; }
        [JsonPropertyName("leverage_buy")] public int[] LeverageBuy { get; set; } = [];
        [JsonPropertyName("leverage_sell")] public int[] LeverageSell { get; set; } = [];
        [JsonPropertyName("fee_volume_currency")] public string FeeVolumeCurrency { get; set; } = "";
        [JsonPropertyName("margin_call")] public int MarginCall { get; set; }
        [JsonPropertyName("margin_stop")] public int MarginStop { get; set; }
        [JsonPropertyName("ordermin")] public decimal OrderMin { get; set; }
        /// <summary>[volume, percent fee] steps.</summary>
        [JsonPropertyName("fees")] public List<List<decimal>> Fees { get; set; } = [];
        /// <summary>
        /// Uses the same [volume, percent fee] step layout as Fees, for maker orders.
        /// </summary>
        [JsonPropertyName("fees_maker")] public List<List<decimal>> FeesMaker { get; set; } = [];
    }

    public class KrakenSpotTradeableAsset : KrakenSpotTradeableAssetInfo
    {
        public string AssetName { get; set; } = "";
    }

    public class KrakenSpotSystemStatus
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("timestamp")] public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// The REST ticker: each field a short array (price and volumes, or today and last 24 hours).
    /// </summary>
    public class KrakenSpotTickerMessageRestDTO
    {
        [JsonPropertyName("a")] public List<string> A { get; set; } = [];
        [JsonPropertyName("b")] public List<string> B { get; set; } = [];
        [JsonPropertyName("c")] public List<string> C { get; set; } = [];
        [JsonPropertyName("v")] public List<string> V { get; set; } = [];
        [JsonPropertyName("p")] public List<string> P { get; set; } = [];
        /// <summary>
        /// Trade counts must be JSON numbers for this list to bind, while the other fields are kept
        /// as text.
        /// </summary>
        [JsonPropertyName("t")] public List<long> T { get; set; } = [];
        [JsonPropertyName("l")] public List<string> L { get; set; } = [];
        [JsonPropertyName("h")] public List<string> H { get; set; } = [];
        /// <summary>
        /// Open is a single value here, not a pair of today and last 24 hours.
        /// </summary>
        [JsonPropertyName("o")] public string O { get; set; } = "";
    }

    /// <summary>
    /// A flat decimal form of the REST ticker. It is the input of the REST constructors of
    /// KrakenSpotTickerMessageSocket and KrakenSpotSpreadMessageSocket.
    /// </summary>
    public class KrakenSpotTickerMessageRest
    {
        public string Pair { get; set; } = "";
        public decimal AskBestPrice { get; set; }
        public decimal AskWholeLotVolume { get; set; }
        public decimal AskLotVolume { get; set; }
        public decimal BidBestPrice { get; set; }
        public decimal BidWholeLotVolume { get; set; }
        public decimal BidLotVolume { get; set; }
        public decimal LastClosePrice { get; set; }
        public decimal LastCloseLotVolume { get; set; }
        public decimal VolumeToday { get; set; }
        public decimal VolumeLast24Hours { get; set; }
        public decimal PriceToday { get; set; }
        public decimal PriceLast24Hours { get; set; }
        public long NumTradesToday { get; set; }
        public long NumTradesLast24Hours { get; set; }
        public decimal LowToday { get; set; }
        public decimal LowLast24Hours { get; set; }
        public decimal HighToday { get; set; }
        public decimal HighLast24Hours { get; set; }
        public decimal OpenToday { get; set; }
    }

    /// <summary>
    /// Holds the price and both volumes of one side of the socket ticker.
    /// </summary>
    public class BestPriceVolume
    {
        public decimal BestPrice { get; set; }
        public decimal WholeLotVolume { get; set; }
        public decimal LotVolume { get; set; }
    }

    public class ClosePriceVolume
    {
        public decimal Price { get; set; }
        public decimal LotVolume { get; set; }
    }

    /// <summary>
    /// Holds one value for today and one for the last 24 hours: long for trade counts, decimal for
    /// the rest.
    /// </summary>
    public class TodayAnd24HourValue<TValue>
    {
        public TValue Today { get; set; } = default!;
        public TValue Last24Hours { get; set; } = default!;
    }

    /// <summary>
    /// Reads the v1 stream's frames: [channel id, data..., channel name, pair].
    /// </summary>
    internal static class KrakenSpotFrame
    {
        /// <summary>
        /// Accepts a JSON number or a number inside a string, since frame values arrive either way.
        /// Strings parse with the invariant culture and allow exponents, so "50000.1" and "1e-3"
        /// both work. A null, bool or non-numeric string throws.
        /// </summary>
        public static decimal D(JsonElement e) => e.ValueKind == JsonValueKind.Number ? e.GetDecimal() : decimal.Parse(e.GetString()!, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// A frame [42, {...}, "ticker", "BTC/USD"] gives pair BTC/USD and channel name ticker. A
        /// JSON null in either place reads as an empty string.
        /// </summary>
        public static string Pair(JsonElement frame) => frame[frame.GetArrayLength() - 1].GetString() ?? "";
        public static string ChannelName(JsonElement frame) => frame[frame.GetArrayLength() - 2].GetString() ?? "";
        /// <summary>
        /// Index 0 is today and index 1 the last 24 hours.
        /// </summary>
        public static TodayAnd24HourValue<decimal> TwoDay(JsonElement e) => new() { Today = D(e[0]), Last24Hours = D(e[1]) };
    }

    public class KrakenSpotTickerMessageSocket
    {
        public string Pair { get; set; } = "";
        public BestPriceVolume Ask { get; set; } = new();
        public BestPriceVolume Bid { get; set; } = new();
        public ClosePriceVolume Close { get; set; } = new();
        public TodayAnd24HourValue<decimal> Volume { get; set; } = new();
        public TodayAnd24HourValue<decimal> VolumeWeightedAveragePrice { get; set; } = new();
        public TodayAnd24HourValue<long> Trades { get; set; } = new();
        public TodayAnd24HourValue<decimal> LowPrice { get; set; } = new();
        public TodayAnd24HourValue<decimal> HighPrice { get; set; } = new();
        public TodayAnd24HourValue<decimal> OpenPrice { get; set; } = new();

        /// <summary>
        /// The data is the object at index 1. A null frame throws from .Value, and any missing key
        /// throws KeyNotFoundException from GetProperty.
        /// </summary>
        public KrakenSpotTickerMessageSocket(JsonElement? frame)
        {
            var f = frame!.Value;
            var d = f[1];
            Pair = KrakenSpotFrame.Pair(f);
            // Ask and bid arrays are read by position into price, whole-lot volume and lot volume.
            // Close has only price and lot volume.
            Ask = new() { BestPrice = KrakenSpotFrame.D(d.GetProperty("a")[0]), WholeLotVolume = KrakenSpotFrame.D(d.GetProperty("a")[1]), LotVolume = KrakenSpotFrame.D(d.GetProperty("a")[2]) };
            Bid = new() { BestPrice = KrakenSpotFrame.D(d.GetProperty("b")[0]), WholeLotVolume = KrakenSpotFrame.D(d.GetProperty("b")[1]), LotVolume = KrakenSpotFrame.D(d.GetProperty("b")[2]) };
            Close = new() { Price = KrakenSpotFrame.D(d.GetProperty("c")[0]), LotVolume = KrakenSpotFrame.D(d.GetProperty("c")[1]) };
            Volume = KrakenSpotFrame.TwoDay(d.GetProperty("v"));
            VolumeWeightedAveragePrice = KrakenSpotFrame.TwoDay(d.GetProperty("p"));
            // Counts use GetInt64, so they must be JSON numbers. A count sent as a string throws,
            // unlike the decimal fields read through D.
            Trades = new() { Today = d.GetProperty("t")[0].GetInt64(), Last24Hours = d.GetProperty("t")[1].GetInt64() };
            LowPrice = KrakenSpotFrame.TwoDay(d.GetProperty("l"));
            HighPrice = KrakenSpotFrame.TwoDay(d.GetProperty("h"));
            OpenPrice = KrakenSpotFrame.TwoDay(d.GetProperty("o"));
        }

        /// <summary>
        /// Copies the flat REST ticker into the nested socket shape, so REST and socket data share
        /// one type.
        /// </summary>
        public KrakenSpotTickerMessageSocket(KrakenSpotTickerMessageRest rest)
        {
            Pair = rest.Pair;
            Ask = new() { BestPrice = rest.AskBestPrice, WholeLotVolume = rest.AskWholeLotVolume, LotVolume = rest.AskLotVolume };
            Bid = new() { BestPrice = rest.BidBestPrice, WholeLotVolume = rest.BidWholeLotVolume, LotVolume = rest.BidLotVolume };
            Close = new() { Price = rest.LastClosePrice, LotVolume = rest.LastCloseLotVolume };
            Volume = new() { Today = rest.VolumeToday, Last24Hours = rest.VolumeLast24Hours };
            VolumeWeightedAveragePrice = new() { Today = rest.PriceToday, Last24Hours = rest.PriceLast24Hours };
            Trades = new() { Today = rest.NumTradesToday, Last24Hours = rest.NumTradesLast24Hours };
            LowPrice = new() { Today = rest.LowToday, Last24Hours = rest.LowLast24Hours };
            HighPrice = new() { Today = rest.HighToday, Last24Hours = rest.HighLast24Hours };
            OpenPrice = new() { Today = rest.OpenToday, Last24Hours = rest.OpenToday };
        }
    }

    /// <summary>
    /// The best bid and ask: [bid, ask, time, bid volume, ask volume].
    /// </summary>
    public class KrakenSpotSpreadMessageSocket
    {
        public string Pair { get; set; } = "";
        public decimal Bid { get; set; }
        public decimal Ask { get; set; }
        public decimal BidVolume { get; set; }
        public decimal AskVolume { get; set; }

        /// <summary>
        /// Index 2, the time, is skipped, and the volumes are read from 3 and 4.
        /// </summary>
        public KrakenSpotSpreadMessageSocket(JsonElement? frame)
        {
            var f = frame!.Value;
            var d = f[1];
            Pair = KrakenSpotFrame.Pair(f);
            Bid = KrakenSpotFrame.D(d[0]);
            Ask = KrakenSpotFrame.D(d[1]);
            BidVolume = KrakenSpotFrame.D(d[3]);
            AskVolume = KrakenSpotFrame.D(d[4]);
        }

        /// <summary>
        /// The spread's volumes take the REST lot volumes, not the whole-lot ones.
        /// </summary>
        public KrakenSpotSpreadMessageSocket(KrakenSpotTickerMessageRest rest)
        {
            Pair = rest.Pair;
            Bid = rest.BidBestPrice;
            Ask = rest.AskBestPrice;
            BidVolume = rest.BidLotVolume;
            AskVolume = rest.AskLotVolume;
        }
    }

    public class KrakenSpotTradeValues
    {
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
        /// <summary>Unix seconds with fractions.</summary>
        public decimal Time { get; set; }
        public string Side { get; set; } = "";
        public string OrderType { get; set; } = "";
        public string Misc { get; set; } = "";
        /// <summary>
        /// Empty when the frame's trade has no seventh element.
        /// </summary>
        public string TradeId { get; set; } = "";
    }

    public class KrakenSpotTradesMessage
    {
        public string Pair { get; set; } = "";
        public KrakenSpotTradeValues[] Trades { get; set; } = [];

        /// <summary>
        /// Gives an empty message with no pair and an empty trade array.
        /// </summary>
        public KrakenSpotTradesMessage()
        {
        }

        /// <summary>
        /// Each trade: [price, volume, time, side, order type, misc].
        /// </summary>
        public KrakenSpotTradesMessage(JsonElement? frame)
        {
            var f = frame!.Value;
            Pair = KrakenSpotFrame.Pair(f);
            // Each element of index 1 becomes one trade read by position. The seventh element,
            // when present, becomes TradeId through ToString, so a number and a string both end as
            // text.
            Trades = f[1].EnumerateArray().Select(t => new KrakenSpotTradeValues
            {
                Price = KrakenSpotFrame.D(t[0]),
                Volume = KrakenSpotFrame.D(t[1]),
                Time = KrakenSpotFrame.D(t[2]),
                Side = t[3].GetString() ?? "",
                OrderType = t[4].GetString() ?? "",
                Misc = t[5].GetString() ?? "",
                TradeId = t.GetArrayLength() > 6 ? t[6].ToString() : "",
            }).ToArray();
        }
    }

    public class KrakenSpotCandleSocketValues
    {
        public decimal Time { get; set; }
        public decimal EndTime { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
    }

    /// <summary>
    /// An OHLC frame: [time, end time, open, high, low, close, vwap, volume, count], on channel
    /// "ohlc-INTERVAL".
    /// </summary>
    public class KrakenSpotCandleMessageSocket
    {
        public string Pair { get; set; } = "";
        public string Interval { get; set; } = "";
        public KrakenSpotCandleSocketValues Candle { get; set; } = new();

        public KrakenSpotCandleMessageSocket(JsonElement? frame)
        {
            var f = frame!.Value;
            var d = f[1];
            Pair = KrakenSpotFrame.Pair(f);
            // The interval is the text after the last dash, so ohlc-5 gives 5. A name with no dash
            // is taken whole.
            Interval = KrakenSpotFrame.ChannelName(f).Split('-').Last();
            // Index 6 (vwap) and index 8 (count) are not kept, and volume is read from 7.
            Candle = new()
            {
                Time = KrakenSpotFrame.D(d[0]),
                EndTime = KrakenSpotFrame.D(d[1]),
                Open = KrakenSpotFrame.D(d[2]),
                High = KrakenSpotFrame.D(d[3]),
                Low = KrakenSpotFrame.D(d[4]),
                Close = KrakenSpotFrame.D(d[5]),
                Volume = KrakenSpotFrame.D(d[7]),
            };
        }
    }

    /// <summary>
    /// A REST OHLC row: [time, open, high, low, close, vwap, volume, count].
    /// </summary>
    public class KrakenSpotCandleRest
    {
        public long Time { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }

        public KrakenSpotCandleRest(JsonElement row)
        {
            // The time must be a JSON integer, since GetInt64 throws on strings and on numbers
            // with a fraction.
            Time = row[0].GetInt64();
            Open = KrakenSpotFrame.D(row[1]);
            High = KrakenSpotFrame.D(row[2]);
            Low = KrakenSpotFrame.D(row[3]);
            Close = KrakenSpotFrame.D(row[4]);
            // Volume is at 6 in the REST row, one less than in the socket frame, which carries an
            // end time after the time.
            Volume = KrakenSpotFrame.D(row[6]);
        }
    }

    public class KrakenSpotOrderBookEntry
    {
        public decimal Price { get; set; }
        public decimal Volume { get; set; }
        /// <summary>
        /// Kept as decimal, so a fractional time is stored exactly.
        /// </summary>
        public decimal Timestamp { get; set; }
    }

    /// <summary>
    /// Book levels [price, volume, time] and the checksum of the top ten levels.
    /// </summary>
    public class KrakenSpotOrderBookUpdate
    {
        public string Pair { get; set; } = "";
        public string ChannelName { get; set; } = "";
        public KrakenSpotOrderBookEntry[]? Asks { get; set; }
        public KrakenSpotOrderBookEntry[]? Bids { get; set; }
        /// <summary>
        /// Stays 0 when no data object carries a c key.
        /// </summary>
        public uint Checksum { get; set; }

        /// <summary>
        /// Subclasses pass the keys that hold the levels, so one parser serves both snapshots and
        /// updates.
        /// </summary>
        protected KrakenSpotOrderBookUpdate(JsonElement? frame, string askKey, string bidKey)
        {
            var f = frame!.Value;
            Pair = KrakenSpotFrame.Pair(f);
            ChannelName = KrakenSpotFrame.ChannelName(f);
            var asks = new List<KrakenSpotOrderBookEntry>();
            var bids = new List<KrakenSpotOrderBookEntry>();
            // The data sits in one object, or in two when asks and bids changed together.
            for (int i = 1; i < f.GetArrayLength() - 2; i++)
            {
                // The loop skips index 0 and the last two elements (channel name and pair). A
                // five-element frame [id, {a...}, {b...}, "book-10", pair] reads indexes 1 and 2.
                var d = f[i];
                // Levels are appended in arrival order; they are not sorted or merged.
                if (d.TryGetProperty(askKey, out var a)) asks.AddRange(a.EnumerateArray().Select(Entry));
                if (d.TryGetProperty(bidKey, out var b)) bids.AddRange(b.EnumerateArray().Select(Entry));
                // The checksum arrives as a decimal string. If two objects carry one, the later
                // wins, and a non-numeric or negative text throws.
                if (d.TryGetProperty("c", out var c)) Checksum = uint.Parse(c.GetString()!);
            }
            // Asks and Bids end as empty arrays, never null, when no object held their key.
            Asks = asks.ToArray();
            Bids = bids.ToArray();
        }

        /// <summary>
        /// Reads the first three entries of a level by position and ignores any further entries.
        /// </summary>
        private static KrakenSpotOrderBookEntry Entry(JsonElement level) => new() { Price = KrakenSpotFrame.D(level[0]), Volume = KrakenSpotFrame.D(level[1]), Timestamp = KrakenSpotFrame.D(level[2]) };
    }

    public class KrakenSpotBookSnapshotMessage : KrakenSpotOrderBookUpdate
    {
        /// <summary>
        /// Snapshots list their levels under as and bs.
        /// </summary>
        public KrakenSpotBookSnapshotMessage(JsonElement? frame) : base(frame, "as", "bs")
        {
        }
    }

    public class KrakenSpotBookUpdateMessage : KrakenSpotOrderBookUpdate
    {
        /// <summary>
        /// Updates list their levels under a and b.
        /// </summary>
        public KrakenSpotBookUpdateMessage(JsonElement? frame) : base(frame, "a", "b")
        {
        }
    }

    public class KrakenSpotSystemStatusMessage
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    /// <summary>
    /// Every field is nullable, so any event object binds whatever subset of keys it carries.
    /// </summary>
    public class KrakenSpotSocketEvent
    {
        [JsonPropertyName("channelID")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string? ChannelID { get; set; }
        [JsonPropertyName("channelName")] public string? ChannelName { get; set; }
        [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
        [JsonPropertyName("pair")] public string? Pair { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("subscription")] public KrakenSpotSubscriptionInfo? Subscription { get; set; }
    }

    public class KrakenSpotSubscriptionInfo
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("depth")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string? Depth { get; set; }
        [JsonPropertyName("interval")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string? Interval { get; set; }
    }

    public class KrakenSpotPublicSocketSubscription : BosSocketSubscriptionBase
    {
        public long ChannelID { get; set; }
        public string ChannelName { get; set; } = "";
    }

    /// <summary>
    /// {"event": ..., "pair": [...], "subscription": {...}}.
    /// </summary>
    public class KrakenSpotPublicSubscriptionRequest(BosSocketRequestType requestType) : BosSocketRequestBase(requestType)
    {
        public string Event { get; set; } = "";
        public List<string> Pair { get; set; } = [];
        public Dictionary<string, object> Params { get; set; } = [];
        /// <summary>
        /// The @ prefix lets the C# keyword event serve as a member name, so the JSON key is event,
        /// and Params is sent under subscription. Event subscribe, Pair [BTC/USD] and Params {name:
        /// ticker} give {"event":"subscribe","pair":["BTC/USD"],"subscription":{"name":"ticker"}}.
        /// </summary>
        public override string Json => SWSerializer.Serialize(new { @event = Event, pair = Pair, subscription = Params });
    }

    public class KrakenSpotPrivateSubscriptionRequest(BosSocketRequestType requestType) : BosSocketRequestBase(requestType)
    {
        public string Event { get; set; } = "";
        public Dictionary<string, object> Params { get; set; } = [];
        /// <summary>
        /// Builds the same shape as the public request, without a pair key.
        /// </summary>
        public override string Json => SWSerializer.Serialize(new { @event = Event, subscription = Params });
    }

    public class KrakenSpotWebSocketToken
    {
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("expires")] public int Expires { get; set; }
    }
}
