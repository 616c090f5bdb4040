/*
 * Describes the JSON shapes that System.Text.Json binds Coinbase Advanced Trade REST replies and
 * stream messages to, each JsonPropertyName matching a snake_case field. Wrapper classes such as
 * CoinbaseInstruments, CoinbaseTrades, CoinbaseCandles and CoinbaseOrderbookRest hold a reply's
 * top-level list or object, and the item classes are its elements. A stream message keeps its
 * events as raw JsonElement values, so each channel's events can be read later as book events,
 * tickers, candles or trades. CoinbaseLookup and CoinbaseOrderBookDelta carry no JSON names, and
 * the JsonIgnore members are never read from JSON.
 */
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    /// <summary>
    /// One product of the Advanced Trade API. Sizes and prices arrive as strings.
    /// </summary>
    public class CoinbaseInstrument
    {
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        /// <summary>
        /// Price and Volume24h stay nullable strings and need parsing before arithmetic; a missing
        /// field leaves them null.
        /// </summary>
        [JsonPropertyName("price")] public string? Price { get; set; }
        [JsonPropertyName("volume_24h")] public string? Volume24h { get; set; }
        /// <summary>
        /// The increments and size limits are plain decimals, so a field missing from the reply
        /// reads as 0 rather than null.
        /// </summary>
        [JsonPropertyName("price_increment")] public decimal PriceIncrement { get; set; }
        [JsonPropertyName("base_increment")] public decimal BaseIncrement { get; set; }
        [JsonPropertyName("base_min_size")] public decimal BaseMinSize { get; set; }
        [JsonPropertyName("base_max_size")] public decimal BaseMaxSize { get; set; }
        [JsonPropertyName("quote_min_size")] public decimal QuoteMinSize { get; set; }
        [JsonPropertyName("quote_max_size")] public decimal QuoteMaxSize { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        /// <summary>
        /// A boolean missing from the reply reads as false.
        /// </summary>
        [JsonPropertyName("trading_disabled")] public bool TradingDisabled { get; set; }
        [JsonPropertyName("limit_only")] public bool LimitOnly { get; set; }
        [JsonPropertyName("base_currency_id")] public string BaseCurrencyId { get; set; } = "";
        [JsonPropertyName("quote_currency_id")] public string QuoteCurrencyId { get; set; } = "";
        [JsonPropertyName("base_display_symbol")] public string BaseDisplaySymbol { get; set; } = "";
        [JsonPropertyName("quote_display_symbol")] public string QuoteDisplaySymbol { get; set; } = "";
        [JsonPropertyName("alias")] public string Alias { get; set; } = "";
        /// <summary>
        /// AliasTo starts as an empty list, so a product that has no alias_to field can be iterated
        /// without a null check.
        /// </summary>
        [JsonPropertyName("alias_to")] public List<string> AliasTo { get; set; } = [];
    }

    public class CoinbaseInstruments
    {
        [JsonPropertyName("products")] public List<CoinbaseInstrument> Products { get; set; } = [];
    }

    /// <summary>
    /// Maps a product id to the product it trades as, and to the id its socket topics use.
    /// </summary>
    public class CoinbaseLookup
    {
        /// <summary>
        /// All three ids default to empty strings, never null.
        /// </summary>
        public string AliasSymbolExchange { get; set; } = string.Empty;
        public string UnderlyingSymbolExchange { get; set; } = string.Empty;
        public string CoinbaseSymbolForInternalWebsocketSubscriptions { get; set; } = string.Empty;
    }

    public class CoinbaseTrade
    {
        [JsonPropertyName("trade_id")] public string TradeId { get; set; } = "";
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        /// <summary>
        /// Price and Size are nullable, so a trade missing either one is distinguishable from a
        /// zero value.
        /// </summary>
        [JsonPropertyName("price")] public decimal? Price { get; set; }
        [JsonPropertyName("size")] public decimal? Size { get; set; }
        [JsonPropertyName("side")] public string Side { get; set; } = "";
        /// <summary>
        /// Time is not nullable; a missing time reads as DateTime's default value.
        /// </summary>
        [JsonPropertyName("time")] public DateTime Time { get; set; }
    }

    /// <summary>
    /// The stream trade has exactly the fields of the REST trade.
    /// </summary>
    public class CoinbaseSocketTrade : CoinbaseTrade
    {
    }

    public class CoinbaseTrades
    {
        [JsonPropertyName("trades")] public List<CoinbaseTrade> Trades { get; set; } = [];
    }

    public class CoinbaseSocketTicker
    {
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        [JsonPropertyName("price")] public decimal? Price { get; set; }
        /// <summary>
        /// The stream names carry an extra underscore ("volume_24_h"), unlike the instrument's
        /// "volume_24h", and are read here as decimals rather than strings.
        /// </summary>
        [JsonPropertyName("volume_24_h")] public decimal? Volume24h { get; set; }
        [JsonPropertyName("low_24_h")] public decimal? Low24h { get; set; }
        [JsonPropertyName("high_24_h")] public decimal? High24h { get; set; }
        [JsonPropertyName("price_percent_chg_24_h")] public decimal? PercentageChg24h { get; set; }
        [JsonPropertyName("best_bid")] public decimal? BestBid { get; set; }
        [JsonPropertyName("best_bid_quantity")] public decimal? BestBidQuantity { get; set; }
        [JsonPropertyName("best_ask")] public decimal? BestAsk { get; set; }
        [JsonPropertyName("best_ask_quantity")] public decimal? BestAskQuantity { get; set; }
        /// <summary>The message's own time; not part of the ticker.</summary>
        [JsonIgnore] public DateTime? EventDateTimeUTC { get; set; }
    }

    /// <summary>
    /// One candle; start is in Unix seconds.
    /// </summary>
    public class CoinbaseCandle
    {
        /// <summary>
        /// Start is nullable, so a missing start is distinguishable from 0, which would mean the
        /// epoch itself.
        /// </summary>
        [JsonPropertyName("start")] public long? Start { get; set; }
        [JsonPropertyName("low")] public decimal? Low { get; set; }
        [JsonPropertyName("high")] public decimal? High { get; set; }
        [JsonPropertyName("open")] public decimal? Open { get; set; }
        [JsonPropertyName("close")] public decimal? Close { get; set; }
        [JsonPropertyName("volume")] public decimal? Volume { get; set; }
    }

    public class CoinbaseWebSocketCandle : CoinbaseCandle
    {
        /// <summary>
        /// Only the stream candle carries its product id; the REST candle has none.
        /// </summary>
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
    }

    public class CoinbaseCandles
    {
        [JsonPropertyName("candles")] public List<CoinbaseCandle> Candles { get; set; } = [];
    }

    /// <summary>
    /// A level-2 event: a snapshot of the book or the levels that changed. A quantity of 0 removes
    /// the level.
    /// </summary>
    public class CoinbaseSocketEvent
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        /// <summary>
        /// Despite its singular name, this holds every changed level of the event in reply order.
        /// </summary>
        [JsonPropertyName("updates")] public List<CoinbaseOrderBookUpdate> OrderbookUpdate { get; set; } = [];
        /// <summary>
        /// JsonIgnore: never read from the event JSON and stays null unless assigned.
        /// </summary>
        [JsonIgnore] public DateTime? EventTimestamp { get; set; }
    }

    public class CoinbaseOrderBookUpdate
    {
        [JsonPropertyName("side")] public string Side { get; set; } = "";
        [JsonPropertyName("event_time")] public DateTime EventTime { get; set; }
        [JsonPropertyName("price_level")] public decimal? PriceLevel { get; set; }
        /// <summary>
        /// NewQuantity is the amount now resting at the level, not a change to add to the previous
        /// amount.
        /// </summary>
        [JsonPropertyName("new_quantity")] public decimal? NewQuantity { get; set; }
    }

    public class CoinbaseOrderBookDelta
    {
        /// <summary>
        /// Unlike the JSON level types, these values are not nullable.
        /// </summary>
        public decimal Price { get; set; }
        public decimal Size { get; set; }
        public string Side { get; set; } = "";
        public DateTime EventTime { get; set; }
    }

    public class CoinbaseOrderbookRest
    {
        /// <summary>
        /// A reply with no pricebook field leaves this null.
        /// </summary>
        [JsonPropertyName("pricebook")] public PriceBook? PriceBook { get; set; }
    }

    public class PriceBook
    {
        [JsonPropertyName("product_id")] public string ProductId { get; set; } = "";
        [JsonPropertyName("bids")] public List<PriceBookLevel> Bids { get; set; } = [];
        [JsonPropertyName("asks")] public List<PriceBookLevel> Asks { get; set; } = [];
        [JsonPropertyName("time")] public DateTime Time { get; set; }
    }

    public class PriceBookLevel
    {
        /// <summary>
        /// Either value may be null when the level omits it.
        /// </summary>
        [JsonPropertyName("price")] public decimal? Price { get; set; }
        [JsonPropertyName("size")] public decimal? Size { get; set; }
    }

    public class CoinbaseServerTime
    {
        [JsonPropertyName("iso")] public DateTime Iso { get; set; }
    }

    public class CoinbaseKeyPermissions
    {
        /// <summary>
        /// ValidateApiKey accepts a key on CanView alone; CanTrade and CanTransfer only feed its
        /// Permissions text.
        /// </summary>
        [JsonPropertyName("can_view")] public bool CanView { get; set; }
        [JsonPropertyName("can_trade")] public bool CanTrade { get; set; }
        [JsonPropertyName("can_transfer")] public bool CanTransfer { get; set; }
        [JsonPropertyName("portfolio_uuid")] public string? PortfolioUuid { get; set; }
    }

    /// <summary>
    /// A reply that failed: the error's name and its text.
    /// </summary>
    public class CoinbaseError
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// A stream message: its channel, time and events.
    /// </summary>
    public class CoinbaseSocketMessage
    {
        [JsonPropertyName("channel")] public string Channel { get; set; } = "";
        [JsonPropertyName("timestamp")] public DateTime? Timestamp { get; set; }
        /// <summary>
        /// Events stay raw JSON because their shape depends on Channel; the message can be read
        /// before that shape is known.
        /// </summary>
        [JsonPropertyName("events")] public List<System.Text.Json.JsonElement> Events { get; set; } = [];
    }
}
