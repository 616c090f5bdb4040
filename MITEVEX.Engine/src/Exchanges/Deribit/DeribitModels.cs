/*
 * Holds the shapes of Deribit's v2 JSON replies and stream data, read with System.Text.Json. Most
 * properties name their JSON field with JsonPropertyName. Deribit_AuthenticationPackage and
 * Deribit_Instrument instead carry underscored property names that mirror the snake_case fields.
 * Optional values are nullable, so a field the message leaves out stays null and can be told apart
 * from zero. The two book types differ because raw-book levels mix a text action with numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Deribit
{
    /// <summary>
    /// The v2 JSON-RPC envelope: the result, or the error with its code and text.
    /// </summary>
    public class Deribit_QueryResponse<T>
    {
        /// <summary>
        /// Left at default when the reply carries an error instead, and callers read it straight
        /// through as .Result.Result.
        /// </summary>
        [JsonPropertyName("result")] public T Result { get; set; } = default!;
        /// <summary>
        /// Null on a successful reply.
        /// </summary>
        [JsonPropertyName("error")] public Deribit_Error? Error { get; set; }
    }

    public class Deribit_Error
    {
        /// <summary>
        /// Held as text, so callers compare codes as strings whatever form the scalar arrives in.
        /// </summary>
        [JsonPropertyName("code")] [JsonConverter(typeof(JsonScalarAsStringConverter))] public string Code { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        /// <summary>
        /// Kept as raw JSON because its shape is not fixed.
        /// </summary>
        [JsonPropertyName("data")] public JsonElement? Data { get; set; }
    }

    /// <summary>
    /// The sign-in reply; the underscored names line up with the snake_case fields it is read from.
    /// </summary>
    public class Deribit_AuthenticationPackage
    {
        public string Access_Token { get; set; } = "";
        public string Refresh_Token { get; set; } = "";
        public long Expires_In { get; set; }
        public string Scope { get; set; } = "";
    }

    /// <summary>
    /// One entry of the currency list.
    /// </summary>
    public class Deribit_Currencies
    {
        [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    }

    /// <summary>
    /// Names as the exchange sends them (read without regard to case).
    /// </summary>
    public class Deribit_Instrument
    {
        /// <summary>
        /// The name that the stream channels are built from, as in "ticker.{name}.100ms".
        /// </summary>
        public string Instrument_Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Base_Currency { get; set; } = "";
        public string Quote_Currency { get; set; } = "";
        public string Settlement_Currency { get; set; } = "";
        /// <summary>
        /// These three are nullable, so instruments without them leave them null.
        /// </summary>
        public string? Settlement_Period { get; set; }
        public string? Future_Type { get; set; }
        public string? Option_Type { get; set; }
        /// <summary>
        /// Null for instruments that have no strike.
        /// </summary>
        public decimal? Strike { get; set; }
        public long Expiration_Timestamp { get; set; }
        public bool Is_Active { get; set; }
        public decimal Min_Trade_Amount { get; set; }
        public decimal Tick_Size { get; set; }
        /// <summary>
        /// Nullable, unlike the amounts and tick size, which read as zero when absent.
        /// </summary>
        public decimal? Contract_Size { get; set; }
        public bool Is_Cbe_Routed { get; set; }
        public bool Is_Csr { get; set; }
    }

    /// <summary>
    /// One ticker-channel message. Nearly every figure is nullable, so a missing field is never
    /// mistaken for a zero price.
    /// </summary>
    public class Deribit_Ticker_Interval
    {
        [JsonPropertyName("instrument_name")] public string InstrumentName { get; set; } = "";
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        [JsonPropertyName("stats")] public Deribit_Stats? Stats { get; set; }
        [JsonPropertyName("state")] public string? State { get; set; }
        [JsonPropertyName("settlement_price")] public decimal? SettlementPrice { get; set; }
        [JsonPropertyName("open_interest")] public decimal? OpenInterest { get; set; }
        [JsonPropertyName("min_price")] public decimal? MinPrice { get; set; }
        [JsonPropertyName("max_price")] public decimal? MaxPrice { get; set; }
        [JsonPropertyName("mark_price")] public decimal? MarkPrice { get; set; }
        [JsonPropertyName("last_price")] public decimal? LastPrice { get; set; }
        [JsonPropertyName("index_price")] public decimal? IndexPrice { get; set; }
        [JsonPropertyName("funding_8h")] public decimal? Funding8h { get; set; }
        [JsonPropertyName("delivery_price")] public decimal? DeliveryPrice { get; set; }
        [JsonPropertyName("estimated_delivery_price")] public decimal? EstimatedDeliveryPrice { get; set; }
        [JsonPropertyName("current_funding")] public decimal? CurrentFunding { get; set; }
        [JsonPropertyName("best_bid_price")] public decimal? BestBidPrice { get; set; }
        [JsonPropertyName("best_bid_amount")] public decimal? BestBidAmount { get; set; }
        [JsonPropertyName("best_ask_price")] public decimal? BestAskPrice { get; set; }
        [JsonPropertyName("best_ask_amount")] public decimal? BestAskAmount { get; set; }
        [JsonPropertyName("underlying_price")] public decimal? UnderlyingPrice { get; set; }
        [JsonPropertyName("underlying_index")] public string? UnderlyingIndex { get; set; }
        [JsonPropertyName("mark_iv")] public decimal? MarkIv { get; set; }
        [JsonPropertyName("bid_iv")] public decimal? BidIv { get; set; }
        [JsonPropertyName("ask_iv")] public decimal? AskIv { get; set; }
        [JsonPropertyName("interest_rate")] public decimal? InterestRate { get; set; }
        /// <summary>
        /// Greeks and the iv fields stay null unless the message carries them.
        /// </summary>
        [JsonPropertyName("greeks")] public Deribit_Greeks? Greeks { get; set; }
    }

    public class Deribit_Stats
    {
        [JsonPropertyName("high")] public decimal? High { get; set; }
        [JsonPropertyName("low")] public decimal? Low { get; set; }
        [JsonPropertyName("price_change")] public decimal? PriceChange { get; set; }
        /// <summary>
        /// Maps "volume" and is named VolumeBase to keep it apart from VolumeUsd.
        /// </summary>
        [JsonPropertyName("volume")] public decimal? VolumeBase { get; set; }
        [JsonPropertyName("volume_usd")] public decimal? VolumeUsd { get; set; }
    }

    public class Deribit_Greeks
    {
        [JsonPropertyName("delta")] public decimal? Delta { get; set; }
        [JsonPropertyName("gamma")] public decimal? Gamma { get; set; }
        [JsonPropertyName("vega")] public decimal? Vega { get; set; }
        [JsonPropertyName("theta")] public decimal? Theta { get; set; }
        [JsonPropertyName("rho")] public decimal? Rho { get; set; }
    }

    /// <summary>
    /// Only the name and last price are read, and the other summary fields are ignored on reading.
    /// </summary>
    public class Deribit_Book_Summary
    {
        [JsonPropertyName("instrument_name")] public string InstrumentName { get; set; } = "";
        [JsonPropertyName("last")] public decimal? Last { get; set; }
    }

    /// <summary>
    /// Price and Amount are not nullable, so an absent value reads as zero.
    /// </summary>
    public class Deribit_Trade
    {
        [JsonPropertyName("trade_id")] public string TradeId { get; set; } = "";
        [JsonPropertyName("instrument_name")] public string InstrumentName { get; set; } = "";
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("direction")] public string Direction { get; set; } = "";
    }

    /// <summary>
    /// Wrapper around the list of trades.
    /// </summary>
    public class Deribit_Trade_Result
    {
        [JsonPropertyName("trades")] public List<Deribit_Trade> Trades { get; set; } = [];
    }

    public class Deribit_APIVersion
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
    }

    /// <summary>
    /// Underscored names, but each field is mapped explicitly.
    /// </summary>
    public class Deribit_FundingRateHistory
    {
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        [JsonPropertyName("interest_8h")] public decimal Interest_8h { get; set; }
        [JsonPropertyName("index_price")] public decimal Index_Price { get; set; }
    }

    /// <summary>
    /// Candles as parallel series: ticks (milliseconds) and their open, high, low, close, volume and cost.
    /// </summary>
    public class Deribit_Chart_Data
    {
        /// <summary>
        /// Index i of every list belongs to the candle whose tick is Ticks[i].
        /// </summary>
        [JsonPropertyName("ticks")] public List<long> Ticks { get; set; } = [];
        [JsonPropertyName("open")] public List<decimal> Open { get; set; } = [];
        [JsonPropertyName("high")] public List<decimal> High { get; set; } = [];
        [JsonPropertyName("low")] public List<decimal> Low { get; set; } = [];
        [JsonPropertyName("close")] public List<decimal> Close { get; set; } = [];
        [JsonPropertyName("volume")] public List<decimal> Volume { get; set; } = [];
        [JsonPropertyName("cost")] public List<decimal> Cost { get; set; } = [];
    }

    /// <summary>
    /// One candle from a chart.trades channel.
    /// </summary>
    public class Deribit_Chart_Trade
    {
        [JsonPropertyName("tick")] public long Tick { get; set; }
        [JsonPropertyName("open")] public decimal Open { get; set; }
        [JsonPropertyName("high")] public decimal High { get; set; }
        [JsonPropertyName("low")] public decimal Low { get; set; }
        [JsonPropertyName("close")] public decimal Close { get; set; }
        [JsonPropertyName("volume")] public decimal Volume { get; set; }
        [JsonPropertyName("cost")] public decimal Cost { get; set; }
        /// <summary>
        /// These two are never read from or written to JSON, so they stay empty unless set in code.
        /// </summary>
        [JsonIgnore] public string InstrumentName { get; set; } = "";
        [JsonIgnore] public string Interval { get; set; } = "";
    }

    /// <summary>
    /// A grouped book: [price, amount] levels.
    /// </summary>
    public class Deribit_OrderBook_Snapshot
    {
        [JsonPropertyName("instrument_name")] public string InstrumentName { get; set; } = "";
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        /// <summary>
        /// Each inner list is one level: element 0 is the price and element 1 is the amount.
        /// </summary>
        [JsonPropertyName("bids")] public List<List<decimal>> Bids { get; set; } = [];
        [JsonPropertyName("asks")] public List<List<decimal>> Asks { get; set; } = [];
    }

    /// <summary>
    /// The raw book: a snapshot, then changes, each level [action, price, amount] with action
    /// new, change or delete.
    /// </summary>
    public class Deribit_OrderBook_Snapshot_or_Delta
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        [JsonPropertyName("instrument_name")] public string InstrumentName { get; set; } = "";
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        /// <summary>
        /// JsonElement is used because a level mixes an action string with numbers, which a decimal
        /// list could not hold.
        /// </summary>
        [JsonPropertyName("bids")] public List<List<JsonElement>> Bids { get; set; } = [];
        [JsonPropertyName("asks")] public List<List<JsonElement>> Asks { get; set; } = [];
    }

    public class Deribit_Socket_Index_Price
    {
        [JsonPropertyName("index_name")] public string Index_Name { get; set; } = "";
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    /// <summary>
    /// Reads an index price whether it arrives as "price" or "index_price". For example,
    /// {"index_price": 100} sets Price to 100.
    /// </summary>
    public class Deribit_Index_Price : Deribit_Socket_Index_Price
    {
        /// <summary>
        /// Only an alias over Price, so both JSON names land in one value.
        /// </summary>
        [JsonPropertyName("index_price")] public decimal IndexPrice { get => Price; set => Price = value; }
    }

    /// <summary>
    /// A subscription message's channel and its data, as the socket hands them on.
    /// </summary>
    public class Deribit_Subscription_Results
    {
        /// <summary>
        /// For example "ticker.{instrument}.100ms". The channel tells a handler which model to
        /// parse Data into.
        /// </summary>
        [JsonPropertyName("channel")] public string Channel { get; set; } = "";
        /// <summary>
        /// Left as raw JSON until that choice is made.
        /// </summary>
        [JsonPropertyName("data")] public JsonElement Data { get; set; }
    }

    /// <summary>
    /// The three parts of one raw-book level; Size is the level's amount.
    /// </summary>
    public class DeribitOrderBookEntry
    {
        public string Action { get; set; } = "";
        public decimal Price { get; set; }
        public decimal Size { get; set; }
    }

    /// <summary>
    /// Email and CreationTimestamp are nullable. GetDeribitAccountSummary asks with extended set,
    /// and ValidateApiKey uses default when no creation time comes back.
    /// </summary>
    public class Deribit_AccountSummary
    {
        [JsonPropertyName("currency")] public string Currency { get; set; } = "";
        [JsonPropertyName("equity")] public decimal Equity { get; set; }
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("creation_timestamp")] public long? CreationTimestamp { get; set; }
    }
}
