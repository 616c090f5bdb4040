/*
 * Defines the shapes System.Text.Json maps Lighter's REST replies and stream messages onto, each
 * property bound to a snake_case key by JsonPropertyName. REST replies derive from
 * LighterRestResponseBase, so each carries code and message beside its payload. Stream messages
 * derive from LighterWebSocketMessageBase, so each carries channel and type. Payload types such as
 * LighterTrade, LighterRestCandle and LighterUserOrder are shared between REST and stream
 * wrappers. Nullable decimals let an absent or null value read as null rather than zero, while a
 * JSON null on a non-nullable number makes deserialization throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    /// <summary>
    /// The envelope of a REST reply: code 200 is success.
    /// </summary>
    public class LighterRestResponseBase
    {
        /// <summary>
        /// A body without a code key leaves this at 0, which is not the success value 200, so such
        /// a reply does not read as a success.
        /// </summary>
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// Its three fields are read as plain ints and a long, so an absent key yields 0 rather than
    /// null.
    /// </summary>
    public class LighterMainetStatus
    {
        [JsonPropertyName("status")] public int Status { get; set; }
        [JsonPropertyName("network_id")] public int NetworkId { get; set; }
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    public class LighterMarket
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("market_index")] public int MarketIndex { get; set; }
    }

    /// <summary>
    /// Unlike every other type here it has no JsonPropertyName attributes, so if it is ever
    /// serialized its keys follow the C# names under whatever naming policy the options set.
    /// </summary>
    public class LighterBaseQuote
    {
        public string BaseCurrency { get; set; } = "";
        public string QuoteCurrency { get; set; } = "";
    }

    public class LighterOrderBookDetails : LighterRestResponseBase
    {
        /// <summary>
        /// The list is typed as the perp subclass so margin fractions and market config are read;
        /// when its key is absent the initializer leaves an empty list, not null.
        /// </summary>
        [JsonPropertyName("order_book_details")] public List<LighterPerpOrderbookDetail> PerpOrderBookDetails { get; set; } = [];
        /// <summary>
        /// Spot entries use the base detail type, so any margin keys on them are ignored.
        /// </summary>
        [JsonPropertyName("spot_order_book_details")] public List<LighterOrderbookDetail> SpotOrderBookDetails { get; set; } = [];
    }

    public class LighterOrderbookDetail
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("market_id")] public int MarketId { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        /// <summary>
        /// These minimums are non-nullable, so a JSON null here makes the whole details reply fail
        /// to deserialize rather than yield zero.
        /// </summary>
        [JsonPropertyName("min_base_amount")] public decimal MinBaseAmount { get; set; }
        [JsonPropertyName("min_quote_amount")] public decimal MinQuoteAmount { get; set; }
        /// <summary>
        /// Nullable unlike the minimums above, so a market that reports no quote limit reads as
        /// null instead of throwing.
        /// </summary>
        [JsonPropertyName("order_quote_limit")] public decimal? OrderQuoteLimit { get; set; }
        [JsonPropertyName("supported_size_decimals")] public int SizeDecimals { get; set; }
        [JsonPropertyName("supported_price_decimals")] public int PriceDecimals { get; set; }
        [JsonPropertyName("last_trade_price")] public decimal LastTradePrice { get; set; }
    }

    /// <summary>
    /// Margin fractions are in hundredths of a percent.
    /// </summary>
    public class LighterPerpOrderbookDetail : LighterOrderbookDetail
    {
        /// <summary>
        /// Kept as an int in the unit the type states, so 500 would stand for 5 percent; converting
        /// to a fraction is left to the consumer.
        /// </summary>
        [JsonPropertyName("default_initial_margin_fraction")] public int DefaultInitialMarginFraction { get; set; }
        [JsonPropertyName("maintenance_margin_fraction")] public int MaintenanceMarginFraction { get; set; }
        /// <summary>
        /// Null when the key is absent, so a reader of MarketMarginMode has to check for it first.
        /// </summary>
        [JsonPropertyName("market_config")] public LighterMarketConfig? MarketConfig { get; set; }
    }

    public class LighterMarketConfig
    {
        [JsonPropertyName("market_margin_mode")] public int MarketMarginMode { get; set; }
    }

    /// <summary>
    /// Fields common to perp and spot stats; every price and volume is nullable so a stat missing a
    /// field carries null there and stays distinct from a real zero.
    /// </summary>
    public class LighterMarketStatBase
    {
        [JsonPropertyName("market_id")] public int MarketId { get; set; }
        [JsonPropertyName("index_price")] public decimal? IndexPrice { get; set; }
        [JsonPropertyName("last_trade_price")] public decimal? LastTradePrice { get; set; }
        [JsonPropertyName("daily_base_token_volume")] public decimal? DailyBaseTokenVolume { get; set; }
        [JsonPropertyName("daily_price_low")] public decimal? DailyPriceLow { get; set; }
        [JsonPropertyName("daily_price_high")] public decimal? DailyPriceHigh { get; set; }
        [JsonPropertyName("daily_price_change")] public decimal? DailyPriceChange { get; set; }
    }

    public class LighterPerpMarketStat : LighterMarketStatBase
    {
        [JsonPropertyName("mark_price")] public decimal? MarkPrice { get; set; }
        [JsonPropertyName("open_interest")] public decimal? OpenInterest { get; set; }
        [JsonPropertyName("funding_rate")] public decimal? FundingRate { get; set; }
        [JsonPropertyName("current_funding_rate")] public decimal? CurrentFundingRate { get; set; }
        /// <summary>
        /// Non-nullable, so a stat without a funding timestamp reads as 0 rather than null.
        /// </summary>
        [JsonPropertyName("funding_timestamp")] public long FundingTimestamp { get; set; }
    }

    public class LighterSpotMarketStat : LighterMarketStatBase
    {
        [JsonPropertyName("mid_price")] public decimal? MidPrice { get; set; }
    }

    public class LighterPerpMarketStats : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Keyed by the JSON object's own property names, as strings; the dictionary stays empty
        /// when the key is absent.
        /// </summary>
        [JsonPropertyName("market_stats")] public Dictionary<string, LighterPerpMarketStat> PerpMarketStats { get; set; } = [];
    }

    public class LighterSpotMarketStats : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Bound to a different key than the perp stats, so a message of one kind leaves the other
        /// kind's dictionary empty.
        /// </summary>
        [JsonPropertyName("spot_market_stats")] public Dictionary<string, LighterSpotMarketStat> SpotMarketStats { get; set; } = [];
    }

    public class LighterAssetDetail
    {
        [JsonPropertyName("asset_id")] public int AssetId { get; set; }
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("decimals")] public int Decimals { get; set; }
        /// <summary>
        /// Nullable, so an asset with no loan-to-value reads as null rather than zero.
        /// </summary>
        [JsonPropertyName("loan_to_value")] public decimal? LoanToValue { get; set; }
    }

    public class LighterAssetDetails : LighterRestResponseBase
    {
        [JsonPropertyName("asset_details")] public List<LighterAssetDetail> AssetDetails { get; set; } = [];
    }

    public class LighterTrade
    {
        [JsonPropertyName("trade_id")] public long TradeId { get; set; }
        [JsonPropertyName("market_id")] public int MarketId { get; set; }
        [JsonPropertyName("size")] public decimal? Size { get; set; }
        [JsonPropertyName("price")] public decimal? Price { get; set; }
        /// <summary>
        /// The trade's side comes only from this flag; there is no separate side string to read.
        /// </summary>
        [JsonPropertyName("is_maker_ask")] public bool IsMakerAsk { get; set; }
        [JsonPropertyName("timestamp")] public long TimeStamp { get; set; }
    }

    public class LighterRestTrades : LighterRestResponseBase
    {
        /// <summary>
        /// The same LighterTrade type is used by the stream's trade message, so REST and stream
        /// trades convert through one shape.
        /// </summary>
        [JsonPropertyName("trades")] public List<LighterTrade> Trades { get; set; } = [];
    }

    /// <summary>
    /// A stream message: its channel (name:param...) and type. SplitChannel is the channel's parts.
    /// </summary>
    public class LighterWebSocketMessageBase
    {
        [JsonPropertyName("channel")] public string? Channel { get; set; }
        [JsonPropertyName("type")] public string Type { get; set; } = "";
        /// <summary>
        /// JsonIgnore keeps this out of reading and writing, so it stays null after deserialization
        /// until code fills it from Channel; a channel of the form name:param would give two parts.
        /// </summary>
        [JsonIgnore] public string[]? SplitChannel { get; set; }
    }

    public class LighterWebSocketTrades : LighterWebSocketMessageBase
    {
        [JsonPropertyName("trades")] public List<LighterTrade> Trades { get; set; } = [];
    }

    public class LighterTickerOrder
    {
        [JsonPropertyName("price")] public decimal? Price { get; set; }
        [JsonPropertyName("size")] public decimal? Size { get; set; }
    }

    public class LighterTicker
    {
        /// <summary>
        /// The one-letter keys b and a map to bid and ask; both default to empty objects, so an
        /// absent side gives null price and size rather than a null ticker side.
        /// </summary>
        [JsonPropertyName("b")] public LighterTickerOrder Bid { get; set; } = new();
        [JsonPropertyName("a")] public LighterTickerOrder Ask { get; set; } = new();
    }

    public class LighterBBO : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Read as a long here while the other market ids in this file are ints.
        /// </summary>
        [JsonPropertyName("market_id")] public long MarketId { get; set; }
        [JsonPropertyName("nonce")] public long Nonce { get; set; }
        [JsonPropertyName("ticker")] public LighterTicker Ticker { get; set; } = new();
    }

    public class LighterOrderbookLevel
    {
        /// <summary>
        /// Price is required but Size is nullable, so a level with a null size still deserializes
        /// while a null price throws.
        /// </summary>
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("size")] public decimal? Size { get; set; }
    }

    public class LighterOrderBook
    {
        [JsonPropertyName("asks")] public List<LighterOrderbookLevel> Asks { get; set; } = [];
        [JsonPropertyName("bids")] public List<LighterOrderbookLevel> Bids { get; set; } = [];
        /// <summary>
        /// Kept as a long alongside the levels; nothing in these types compares offsets.
        /// </summary>
        [JsonPropertyName("offset")] public long Offset { get; set; }
    }

    public class LighterOrderBookMessage : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Nullable, so a message without an order book reads as null and must be checked before
        /// its levels are read.
        /// </summary>
        [JsonPropertyName("order_book")] public LighterOrderBook? OrderBook { get; set; }
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    public class LighterOrderbookOrder
    {
        [JsonPropertyName("order_index")] public long OrderIndex { get; set; }
        [JsonPropertyName("price")] public decimal Price { get; set; }
        /// <summary>
        /// Each REST entry is a single order, not an aggregated level, and both amounts are
        /// required numbers.
        /// </summary>
        [JsonPropertyName("remaining_base_amount")] public decimal RemainingBaseAmount { get; set; }
    }

    public class LighterRestOrderBookResponse : LighterRestResponseBase
    {
        [JsonPropertyName("asks")] public List<LighterOrderbookOrder> Asks { get; set; } = [];
        [JsonPropertyName("bids")] public List<LighterOrderbookOrder> Bids { get; set; } = [];
    }

    /// <summary>
    /// A candle: prices may come only as raw (unscaled) values.
    /// </summary>
    public class LighterRestCandle
    {
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        /// <summary>
        /// Scaled prices are nullable beside their raw counterparts, so a consumer picks whichever
        /// a candle actually carries.
        /// </summary>
        [JsonPropertyName("open")] public decimal? OpenPrice { get; set; }
        [JsonPropertyName("high")] public decimal? HighPrice { get; set; }
        [JsonPropertyName("low")] public decimal? LowPrice { get; set; }
        [JsonPropertyName("close")] public decimal? ClosePrice { get; set; }
        [JsonPropertyName("open_raw")] public decimal? OpenPriceRaw { get; set; }
        [JsonPropertyName("high_raw")] public decimal? HighPriceRaw { get; set; }
        [JsonPropertyName("low_raw")] public decimal? LowPriceRaw { get; set; }
        [JsonPropertyName("close_raw")] public decimal? ClosePriceRaw { get; set; }
        /// <summary>
        /// Only this one volume key is read; no other volume field of a candle is kept.
        /// </summary>
        [JsonPropertyName("volume1")] public decimal? QuoteVolume { get; set; }
    }

    public class LighterRestCandles : LighterRestResponseBase
    {
        [JsonPropertyName("candlesticks")] public List<LighterRestCandle> Candles { get; set; } = [];
    }

    public class LighterWebSocketCandleMessage : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Same candle type as the REST list, so stream and REST candles convert through one path.
        /// </summary>
        [JsonPropertyName("candlesticks")] public List<LighterRestCandle> Candles { get; set; } = [];
    }

    public class LighterHistoricalFundingRate
    {
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
        [JsonPropertyName("rate")] public decimal? Rate { get; set; }
        /// <summary>
        /// Defaults to an empty string when the key is absent, so a comparison on it never meets
        /// null.
        /// </summary>
        [JsonPropertyName("direction")] public string Direction { get; set; } = "";
    }

    public class LighterHistoricalFundingResponse : LighterRestResponseBase
    {
        [JsonPropertyName("fundings")] public List<LighterHistoricalFundingRate> Fundings { get; set; } = [];
    }

    public class LighterApprovedIntegrator
    {
        [JsonPropertyName("account_index")] public long AccountIndex { get; set; }
        /// <summary>
        /// Fee caps are held as whole longs, so any scaling to a rate happens elsewhere.
        /// </summary>
        [JsonPropertyName("max_perps_taker_fee")] public long MaxPerpsTakerFee { get; set; }
        [JsonPropertyName("max_perps_maker_fee")] public long MaxPerpsMakerFee { get; set; }
        [JsonPropertyName("max_spot_taker_fee")] public long MaxSpotTakerFee { get; set; }
        [JsonPropertyName("max_spot_maker_fee")] public long MaxSpotMakerFee { get; set; }
        /// <summary>
        /// A long like the other timestamps; absent reads as 0.
        /// </summary>
        [JsonPropertyName("approval_expiry")] public long ApprovalExpiry { get; set; }
    }

    /// <summary>
    /// An account: type 0 is a main account; its L1 address and the integrators it approved.
    /// </summary>
    public class LighterAccount
    {
        [JsonPropertyName("index")] public long Index { get; set; }
        /// <summary>
        /// Both index and account_index are read as separate keys; the type does not tie them
        /// together.
        /// </summary>
        [JsonPropertyName("account_index")] public long AccountIndex { get; set; }
        [JsonPropertyName("account_type")] public int AccountType { get; set; }
        [JsonPropertyName("account_trading_mode")] public int AccountTradingMode { get; set; }
        [JsonPropertyName("l1_address")] public string L1Address { get; set; } = "";
        /// <summary>
        /// Nullable, so an account that lists no integrators reads as null rather than an empty
        /// list.
        /// </summary>
        [JsonPropertyName("approved_integrators")] public List<LighterApprovedIntegrator>? ApprovedIntegrators { get; set; }
    }

    public class LighterAccountsInfo : LighterRestResponseBase
    {
        /// <summary>
        /// Unlike most lists in this file it has no empty default, so a reply without accounts
        /// leaves null.
        /// </summary>
        [JsonPropertyName("accounts")] public List<LighterAccount>? Accounts { get; set; }
    }

    public class LighterApiKey
    {
        [JsonPropertyName("account_index")] public long AccountIndex { get; set; }
        /// <summary>
        /// A short, so an index outside -32768 to 32767 in the reply makes deserialization throw.
        /// </summary>
        [JsonPropertyName("api_key_index")] public short ApiKeyIndex { get; set; }
        [JsonPropertyName("nonce")] public long Nonce { get; set; }
        [JsonPropertyName("public_key")] public string PublicKey { get; set; } = "";
    }

    public class LighterApiKeysInfo : LighterRestResponseBase
    {
        [JsonPropertyName("api_keys")] public List<LighterApiKey> ApiKeys { get; set; } = [];
    }

    public class LighterAccountLimit : LighterRestResponseBase
    {
        [JsonPropertyName("user_tier")] public string? UserTierName { get; set; }
        [JsonPropertyName("effective_lit_stakes")] public decimal? EffectiveLitStakes { get; set; }
    }

    public class LighterMakerOnlyApiKeys : LighterRestResponseBase
    {
        /// <summary>
        /// Nullable, so a reply without the key reads as null rather than an empty list.
        /// </summary>
        [JsonPropertyName("api_key_indexes")] public List<int>? ApiKeyIndexes { get; set; }
    }

    public class LighterNextNonce : LighterRestResponseBase
    {
        /// <summary>
        /// Nullable so a reply with no nonce is distinguishable from a nonce of 0.
        /// </summary>
        [JsonPropertyName("nonce")] public long? Nonce { get; set; }
    }

    public class LighterAccountAssets : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Each asset is left as raw JSON, so the consumer decides how to read its fields.
        /// </summary>
        [JsonPropertyName("assets")] public Dictionary<string, JsonElement> Assets { get; set; } = [];
    }

    public class LighterUserStats
    {
        [JsonPropertyName("collateral")] public decimal? Collateral { get; set; }
        [JsonPropertyName("portfolio_value")] public decimal? PortfolioValue { get; set; }
        [JsonPropertyName("available_balance")] public decimal? AvailableBalance { get; set; }
    }

    public class LighterUserStatsMessage : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Defaults to an empty stats object, so an absent key gives null fields rather than a null
        /// Stats.
        /// </summary>
        [JsonPropertyName("stats")] public LighterUserStats Stats { get; set; } = new();
    }

    public class LighterPosition
    {
        [JsonPropertyName("market_id")] public int MarketId { get; set; }
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        /// <summary>
        /// Sign is an int kept apart from Position, so both are needed to read a position.
        /// </summary>
        [JsonPropertyName("sign")] public int Sign { get; set; }
        [JsonPropertyName("position")] public decimal Position { get; set; }
        [JsonPropertyName("avg_entry_price")] public decimal AvgEntryPrice { get; set; }
    }

    public class LighterAccountPositions : LighterWebSocketMessageBase
    {
        [JsonPropertyName("positions")] public Dictionary<string, LighterPosition> Positions { get; set; } = [];
    }

    public class LighterUserOrder
    {
        [JsonPropertyName("order_id")] public string OrderId { get; set; } = "";
        [JsonPropertyName("order_index")] public long OrderIndex { get; set; }
        /// <summary>
        /// A long, matching the numeric client order index Lighter takes for an order.
        /// </summary>
        [JsonPropertyName("client_order_index")] public long ClientOrderIndex { get; set; }
        [JsonPropertyName("market_index")] public int MarketIndex { get; set; }
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("initial_base_amount")] public decimal InitialBaseAmount { get; set; }
        [JsonPropertyName("remaining_base_amount")] public decimal RemainingBaseAmount { get; set; }
        [JsonPropertyName("is_ask")] public bool IsAsk { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    public class LighterUserOrders : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Orders arrive grouped as lists under string keys; the whole map is null when the key is
        /// absent.
        /// </summary>
        [JsonPropertyName("orders")] public Dictionary<string, List<LighterUserOrder>>? Orders { get; set; }
    }

    public class LighterUserOrdersRestResponse : LighterRestResponseBase
    {
        [JsonPropertyName("orders")] public List<LighterUserOrder> Orders { get; set; } = [];
        /// <summary>
        /// Nullable, so an absent cursor reads as null rather than an empty string.
        /// </summary>
        [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
    }

    public class LighterUserTrade
    {
        [JsonPropertyName("trade_id")] public long TradeId { get; set; }
        [JsonPropertyName("market_id")] public int MarketId { get; set; }
        /// <summary>
        /// Required numbers here, unlike LighterTrade's nullable size and price, so a null size or
        /// price in a user trade throws.
        /// </summary>
        [JsonPropertyName("size")] public decimal Size { get; set; }
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("timestamp")] public long Timestamp { get; set; }
    }

    public class LighterUserTrades : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Null when the key is absent, so readers check before walking the groups.
        /// </summary>
        [JsonPropertyName("trades")] public Dictionary<string, List<LighterUserTrade>>? Trades { get; set; }
    }

    public class LighterTradesRestResponse : LighterRestResponseBase
    {
        [JsonPropertyName("trades")] public List<LighterUserTrade> Trades { get; set; } = [];
        [JsonPropertyName("next_cursor")] public string? NextCursor { get; set; }
    }

    /// <summary>
    /// An L2 transaction of the account as the stream reports it; EventInfo holds its outcome as JSON.
    /// </summary>
    public class LighterAccountTx
    {
        [JsonPropertyName("hash")] public string Hash { get; set; } = "";
        [JsonPropertyName("type")] public int Type { get; set; }
        [JsonPropertyName("api_key_index")] public int ApiKeyIndex { get; set; }
        /// <summary>
        /// Held as a JSON string, so a second deserialization pass is needed to read it; the event
        /// info types below each expose app_error for that pass.
        /// </summary>
        [JsonPropertyName("event_info")] public string EventInfo { get; set; } = "";
    }

    public class LighterTxMessage : LighterWebSocketMessageBase
    {
        /// <summary>
        /// Nullable, so a transaction message without txs reads as null.
        /// </summary>
        [JsonPropertyName("txs")] public List<LighterAccountTx>? Transactions { get; set; }
    }

    public class LighterTxResponse : LighterRestResponseBase
    {
        [JsonPropertyName("tx_hash")] public string TxHash { get; set; } = "";
        /// <summary>
        /// Read as an int; a larger remaining quota would make deserialization throw.
        /// </summary>
        [JsonPropertyName("volume_quota_remaining")] public int VolumeQuotaRemaining { get; set; }
    }

    public class LighterBatchTxResponse : LighterRestResponseBase
    {
        /// <summary>
        /// The batch form carries a list of hashes where the single form carries one string.
        /// </summary>
        [JsonPropertyName("tx_hash")] public List<string> TxHash { get; set; } = [];
        [JsonPropertyName("volume_quota_remaining")] public int VolumeQuotaRemaining { get; set; }
    }

    public class LighterEventOrder
    {
        [JsonPropertyName("owner_account_id")] public long OwnerAccountId { get; set; }
        [JsonPropertyName("order_index")] public long OrderIndex { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    public class LighterOrderExecutionEventInfo
    {
        /// <summary>
        /// Null when the event reports no application error.
        /// </summary>
        [JsonPropertyName("app_error")] public string? AppError { get; set; }
        /// <summary>
        /// Both orders default to empty objects, so an event missing one side gives default fields
        /// rather than a null order.
        /// </summary>
        [JsonPropertyName("maker_order")] public LighterEventOrder MakerOrder { get; set; } = new();
        [JsonPropertyName("taker_order")] public LighterEventOrder TakerOrder { get; set; } = new();
    }

    public class LighterModifyOrderEventInfo
    {
        [JsonPropertyName("app_error")] public string? AppError { get; set; }
    }

    public class LighterCancelOrderEventInfo
    {
        [JsonPropertyName("app_error")] public string? AppError { get; set; }
    }

    /// <summary>
    /// Same code and message keys as LighterRestResponseBase, but standalone so it can be held
    /// inside a placement outcome.
    /// </summary>
    public class LighterError
    {
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// The outcome of a placement: the order's status, or the exchange's error.
    /// </summary>
    public class LighterOrderPlacementFeedback
    {
        /// <summary>
        /// No JsonPropertyName attributes here, so if serialized it binds by its C# names; both
        /// members are nullable to allow either one to be missing.
        /// </summary>
        public string? Status { get; set; }
        public LighterError? Error { get; set; }
    }
}
