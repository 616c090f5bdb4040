/*
 * Data shapes for UPbit's REST replies, stream frames and stream requests, read and written with
 * System.Text.Json. Every stream frame is read into the single UPbitBaseSocketMessage. The narrow
 * interfaces then give ticker, trade, orderbook and candle handlers a typed view of that same
 * object. A stream request is one JSON array that UPbitBosSocketRequest builds from a ticket, the
 * wanted subscription items and a format entry, while the keep-alive request is the plain text
 * PING. Nullable fields stay null when a reply leaves them out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Engine.Exchanges.Sockets;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    /// <summary>
    /// Quote markets a UPbit market code starts with, as in "KRW-BTC".
    /// </summary>
    public enum UPbitMarkets
    {
        /// <summary>
        /// As the first member, None is the enum's default value.
        /// </summary>
        None,
        KRW,
        BTC,
        USDT,
    }

    /// <summary>
    /// The members run from one second to one year in increasing order, so their underlying values
    /// grow with the period, from 0 for OneSecond to 12 for OneYear.
    /// </summary>
    public enum UPbitCandleInterval
    {
        OneSecond,
        OneMinute,
        ThreeMinutes,
        FiveMinutes,
        TenMinutes,
        FifteenMinutes,
        ThirtyMinutes,
        OneHour,
        FourHours,
        OneDay,
        OneWeek,
        OneMonth,
        OneYear,
    }

    public class UPbitMarket
    {
        /// <summary>
        /// Defaults to an empty string rather than null when the reply has no market field.
        /// </summary>
        [JsonPropertyName("market")] public string Market { get; set; } = "";
        [JsonPropertyName("korean_name")] public string? KoreanName { get; set; }
        [JsonPropertyName("english_name")] public string? EnglishName { get; set; }
    }

    public class UPbitSupportedOBLevels
    {
        [JsonPropertyName("market")] public string Market { get; set; } = "";
        /// <summary>
        /// Starts as an empty list rather than null when the field is absent.
        /// </summary>
        [JsonPropertyName("supported_levels")] public List<decimal> SupportedLevels { get; set; } = [];
    }

    public class UPbitTickerRest
    {
        [JsonPropertyName("market")] public string Market { get; set; } = "";
        /// <summary>
        /// Nullable, so a missing price reads as null rather than zero.
        /// </summary>
        [JsonPropertyName("trade_price")] public decimal? TradePrice { get; set; }
        [JsonPropertyName("acc_trade_volume_24h")] public decimal? AccTradeVolume24h { get; set; }
    }

    /// <summary>
    /// A REST candle; candle_date_time_utc is "yyyy-MM-ddTHH:mm:ss" and timestamp the last trade's milliseconds.
    /// </summary>
    public class UPbitCandle
    {
        [JsonPropertyName("market")] public string Market { get; set; } = "";
        [JsonPropertyName("candle_date_time_utc")] public string CandleDateTimeUTC { get; set; } = "";
        [JsonPropertyName("opening_price")] public decimal OpeningPrice { get; set; }
        [JsonPropertyName("high_price")] public decimal HighPrice { get; set; }
        [JsonPropertyName("low_price")] public decimal LowPrice { get; set; }
        [JsonPropertyName("trade_price")] public decimal TradePrice { get; set; }
        [JsonPropertyName("candle_acc_trade_volume")] public decimal CandleAccTradeVolume { get; set; }
        /// <summary>
        /// Not nullable, so a missing timestamp reads as 0.
        /// </summary>
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    /// <summary>
    /// In this file only UPbitTrade implements this view. AskBid is non-nullable here, unlike in
    /// the stream trade view.
    /// </summary>
    public interface IUPbitPublicTrade
    {
        decimal? TradePrice { get; }
        decimal? TradeVolume { get; }
        string AskBid { get; }
        long? SequentialId { get; }
        long Timestamp { get; }
    }

    /// <summary>
    /// Market is not part of IUPbitPublicTrade, so code that works through the interface cannot see
    /// it.
    /// </summary>
    public class UPbitTrade : IUPbitPublicTrade
    {
        [JsonPropertyName("market")] public string Market { get; set; } = "";
        [JsonPropertyName("trade_price")] public decimal? TradePrice { get; set; }
        [JsonPropertyName("trade_volume")] public decimal? TradeVolume { get; set; }
        [JsonPropertyName("ask_bid")] public string AskBid { get; set; } = "";
        [JsonPropertyName("sequential_id")] public long? SequentialId { get; set; }
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    public class UPbitOrderbookUnit
    {
        [JsonPropertyName("ask_price")] public decimal AskPrice { get; set; }
        [JsonPropertyName("bid_price")] public decimal BidPrice { get; set; }
        [JsonPropertyName("ask_size")] public decimal AskSize { get; set; }
        [JsonPropertyName("bid_size")] public decimal BidSize { get; set; }
    }

    /// <summary>
    /// Ticker view of UPbitBaseSocketMessage. Code is read-only here but every other field has a
    /// setter, so code holding this view can adjust ticker values but not the symbol.
    /// </summary>
    public interface IUPbitTickerSocketMessage
    {
        string Code { get; }
        decimal? OpeningPrice { get; set; }
        decimal? HighPrice { get; set; }
        decimal? LowPrice { get; set; }
        decimal? TradePrice { get; set; }
        decimal? PrevClosingPrice { get; set; }
        string? Change { get; set; }
        decimal? ChangePrice { get; set; }
        decimal? SignedChangePrice { get; set; }
        decimal? ChangeRate { get; set; }
        decimal? SignedChangeRate { get; set; }
        decimal? TradeVolume { get; set; }
        decimal? AccTradeVolume { get; set; }
        decimal? AccTradeVolume24h { get; set; }
        decimal? AccTradePrice { get; set; }
        decimal? AccTradePrice24h { get; set; }
        string? TradeDateUTC { get; set; }
        string? TradeTimeUTC { get; set; }
        long? TradeTimestamp { get; set; }
        string? AskBid { get; set; }
        decimal? AccAskVolume { get; set; }
        decimal? AccBidVolume { get; set; }
        decimal? Highest52WeekPrice { get; set; }
        string? Highest52WeekDate { get; set; }
        decimal? Lowest52WeekPrice { get; set; }
        string? Lowest52WeekDate { get; set; }
        string? MarketState { get; set; }
        bool IsTradingSuspended { get; set; }
        string? DelistingDate { get; set; }
        string? MarketWarning { get; set; }
        long Timestamp { get; set; }
        string? StreamType { get; set; }
    }

    /// <summary>
    /// Read-only trade view of the stream frame. AskBid is nullable because a frame of another type
    /// leaves it unset.
    /// </summary>
    public interface IUPbitTradeSocketMessage
    {
        string Code { get; }
        long Timestamp { get; }
        string? AskBid { get; }
        long? SequentialId { get; }
        decimal? TradePrice { get; }
        decimal? TradeVolume { get; }
        string? StreamType { get; }
    }

    /// <summary>
    /// On UPbitBaseSocketMessage, OrderbookUnits starts as an empty list, so a frame that leaves
    /// the field out gives an empty list rather than null.
    /// </summary>
    public interface IUPbitOrderbookSocketMessage
    {
        string Code { get; }
        decimal? Level { get; }
        List<UPbitOrderbookUnit> OrderbookUnits { get; }
        long Timestamp { get; }
    }

    /// <summary>
    /// Candle view of the same frame; Type holds the candle.* name that tells a candle frame apart.
    /// </summary>
    public interface IUPbitCandleSocketMessage
    {
        string Code { get; }
        string? Type { get; }
        string? CandleDateTimeUTC { get; }
        decimal? OpeningPrice { get; }
        decimal? HighPrice { get; }
        decimal? LowPrice { get; }
        decimal? TradePrice { get; }
        decimal? CandleAccTradeVolume { get; }
        long Timestamp { get; }
    }

    /// <summary>
    /// Every frame of a UPbit stream (ticker, trade, orderbook, candle.*, LIST_SUBSCRIPTIONS reply) in one
    /// shape; "type" tells which fields are filled. REST orderbooks read into it too, naming the
    /// symbol "market" instead of "code".
    /// </summary>
    public class UPbitBaseSocketMessage : IUPbitTickerSocketMessage, IUPbitTradeSocketMessage, IUPbitOrderbookSocketMessage, IUPbitCandleSocketMessage
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        /// <summary>
        /// This property has a setter only: a non-null market value overwrites Code, so a REST
        /// orderbook fills Code too. If a frame carried both fields, whichever comes later in the
        /// JSON would win, because the serializer sets properties in the order it reads them.
        /// </summary>
        [JsonPropertyName("market")] public string? Market { set { if (value != null) Code = value; } }
        [JsonPropertyName("method")] public string? Method { get; set; }
        /// <summary>
        /// Typed as orderbook subscription items so that a listed orderbook subscription keeps its
        /// level; items of other types leave Level null.
        /// </summary>
        [JsonPropertyName("result")] public List<UPbitWebSocketOrderBookSubscriptionTypeItem>? Result { get; set; }
        [JsonPropertyName("level")] public decimal? Level { get; set; }
        [JsonPropertyName("stream_type")] public string? StreamType { get; set; }
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        /// <summary>
        /// Excluded from JSON, so it is never read from or written to the wire and holds only what
        /// the receiving code stores in it.
        /// </summary>
        [JsonIgnore] public string? ReceivedMessageString { get; set; }

        [JsonPropertyName("opening_price")] public decimal? OpeningPrice { get; set; }
        [JsonPropertyName("high_price")] public decimal? HighPrice { get; set; }
        [JsonPropertyName("low_price")] public decimal? LowPrice { get; set; }
        [JsonPropertyName("trade_price")] public decimal? TradePrice { get; set; }
        [JsonPropertyName("prev_closing_price")] public decimal? PrevClosingPrice { get; set; }
        [JsonPropertyName("change")] public string? Change { get; set; }
        [JsonPropertyName("change_price")] public decimal? ChangePrice { get; set; }
        [JsonPropertyName("signed_change_price")] public decimal? SignedChangePrice { get; set; }
        [JsonPropertyName("change_rate")] public decimal? ChangeRate { get; set; }
        [JsonPropertyName("signed_change_rate")] public decimal? SignedChangeRate { get; set; }
        [JsonPropertyName("trade_volume")] public decimal? TradeVolume { get; set; }
        [JsonPropertyName("acc_trade_volume")] public decimal? AccTradeVolume { get; set; }
        [JsonPropertyName("acc_trade_volume_24h")] public decimal? AccTradeVolume24h { get; set; }
        [JsonPropertyName("acc_trade_price")] public decimal? AccTradePrice { get; set; }
        [JsonPropertyName("acc_trade_price_24h")] public decimal? AccTradePrice24h { get; set; }
        [JsonPropertyName("trade_date")] public string? TradeDateUTC { get; set; }
        [JsonPropertyName("trade_time")] public string? TradeTimeUTC { get; set; }
        [JsonPropertyName("trade_timestamp")] public long? TradeTimestamp { get; set; }
        [JsonPropertyName("ask_bid")] public string? AskBid { get; set; }
        [JsonPropertyName("acc_ask_volume")] public decimal? AccAskVolume { get; set; }
        [JsonPropertyName("acc_bid_volume")] public decimal? AccBidVolume { get; set; }
        [JsonPropertyName("highest_52_week_price")] public decimal? Highest52WeekPrice { get; set; }
        [JsonPropertyName("highest_52_week_date")] public string? Highest52WeekDate { get; set; }
        [JsonPropertyName("lowest_52_week_price")] public decimal? Lowest52WeekPrice { get; set; }
        [JsonPropertyName("lowest_52_week_date")] public string? Lowest52WeekDate { get; set; }
        [JsonPropertyName("market_state")] public string? MarketState { get; set; }
        /// <summary>
        /// A plain bool, so an absent field reads as false.
        /// </summary>
        [JsonPropertyName("is_trading_suspended")] public bool IsTradingSuspended { get; set; }
        [JsonPropertyName("delisting_date")] public string? DelistingDate { get; set; }
        [JsonPropertyName("market_warning")] public string? MarketWarning { get; set; }

        /// <summary>
        /// Nullable, so a frame without this field gives null rather than 0.
        /// </summary>
        [JsonPropertyName("sequential_id")] public long? SequentialId { get; set; }

        [JsonPropertyName("orderbook_units")] public List<UPbitOrderbookUnit> OrderbookUnits { get; set; } = [];

        [JsonPropertyName("candle_date_time_utc")] public string? CandleDateTimeUTC { get; set; }
        [JsonPropertyName("candle_acc_trade_volume")] public decimal? CandleAccTradeVolume { get; set; }
    }

    public class UPbitErrorDetail
    {
        [JsonPropertyName("name")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string? Name { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// {"error": {"name": ..., "message": ...}}; some replies carry name and message at the top instead.
    /// </summary>
    public class UPbitErrorMessage
    {
        /// <summary>
        /// Only the nested form is bound here; a reply that has name and message at the top level
        /// leaves ErrorDetail null.
        /// </summary>
        [JsonPropertyName("error")] public UPbitErrorDetail? ErrorDetail { get; set; }
    }

    /// <summary>
    /// One data type a stream request asks for, e.g. {"type":"ticker","codes":["KRW-BTC"]}.
    /// </summary>
    public class UPbitWebSocketSubscriptionItem
    {
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("codes")] public List<string>? Codes { get; set; }
        /// <summary>
        /// Both flags are left out of the written request while they are null, so a plain
        /// subscription sends only type and codes.
        /// </summary>
        [JsonPropertyName("is_only_snapshot")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? IsOnlySnapshot { get; set; }
        [JsonPropertyName("is_only_realtime")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? IsOnlyRealtime { get; set; }
    }

    public class UPbitWebSocketOrderBookSubscriptionTypeItem : UPbitWebSocketSubscriptionItem
    {
        [JsonPropertyName("level")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? Level { get; set; }
    }

    public class UPbitWebSocketSubscriptionTicket
    {
        [JsonPropertyName("ticket")] public string Ticket { get; set; } = "";
    }

    /// <summary>
    /// A UPbit stream request: [{"ticket":...}, every wanted type..., {"format":"DEFAULT"}]. Each request
    /// replaces what the connection receives, so it carries all types the socket keeps.
    /// </summary>
    public class UPbitBosSocketRequest(UPbitWebSocketSubscriptionTicket ticket, BosSocketRequestType requestType) : BosSocketRequestBase(requestType)
    {
        /// <summary>
        /// The setter replaces this field with the caller's own list rather than a copy, so later
        /// changes to that list show up the next time Json is read.
        /// </summary>
        private List<UPbitWebSocketSubscriptionItem> _types = [];

        public void SetUPbitWebSocketSubscriptionTypes(List<UPbitWebSocketSubscriptionItem> types) => _types = types;

        public override string Json
        {
            get
            {
                // The ticket from the primary constructor always opens the array and the format
                // entry always closes it. With one ticker item and ticket "t", the result is
                // [{"ticket":"t"},{"type":"ticker","codes":["KRW-BTC"]},{"format":"DEFAULT"}].
                // With no items, the array holds just the ticket and the format entry.
                var frames = new List<object> { ticket };
                frames.AddRange(_types);
                frames.Add(new { format = "DEFAULT" });
                // Each frame is serialized by its own runtime type, so an orderbook item's Level
                // is written even though the list holds it as a base subscription item. Json is
                // rebuilt on every read.
                return "[" + string.Join(",", frames.Select(f => JsonSerializer.Serialize(f, f.GetType()))) + "]";
            }
        }
    }

    /// <summary>
    /// Pairs the ticket with the single item this subscription stands for; both are fixed at
    /// construction.
    /// </summary>
    public class UPbitBosSocketSubscription(UPbitWebSocketSubscriptionTicket ticket, UPbitWebSocketSubscriptionItem subscriptionType) : BosSocketSubscriptionBase
    {
        public UPbitWebSocketSubscriptionTicket Ticket { get; } = ticket;
        public UPbitWebSocketSubscriptionItem SubscriptionType { get; } = subscriptionType;
        /// <summary>
        /// Starts false, and nothing in this class sets it.
        /// </summary>
        public bool SnapshotReceived { get; set; }
    }

    public class UPbitPingSocketRequest(BosSocketRequestType requestType) : BosSocketRequestBase(requestType)
    {
        /// <summary>
        /// Sent as the bare text PING, not as a JSON array like the subscription request.
        /// </summary>
        public override string Json => "PING";
    }

    /// <summary>
    /// One currency of the account, from GET /v1/accounts.
    /// </summary>
    public class UPbitAccount
    {
        [JsonPropertyName("currency")] public string Currency { get; set; } = "";
        [JsonPropertyName("balance")] public decimal Balance { get; set; }
        [JsonPropertyName("locked")] public decimal Locked { get; set; }
    }
}
