/*
 * Data shapes that System.Text.Json fills from Bitget's v2 REST replies and socket pushes, plus
 * one rate-limit setting used by the sync context. Each REST reply is read as the generic
 * envelope, with Data typed to the payload: one object for account info, or a list for balances,
 * orders and sub-account assets. A socket frame carries an argument naming the channel and
 * instrument, and a list of tickers. String fields default to "" so an absent field reads as empty
 * rather than null. Nullable decimals read as null when absent, while plain int, long and decimal
 * fields read as 0.
 */
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    /// <summary>
    /// Every v2 REST reply: {"code": "00000", "msg": "success", "requestTime", "data"}.
    /// </summary>
    public class Bitget_Query_Response_Base<T>
    {
        /// <summary>
        /// Kept as a string, so a success code such as "00000" must be compared as text; read as a
        /// number, the leading zeros would be lost.
        /// </summary>
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("msg")] public string msg { get; set; } = "";
        [JsonPropertyName("requestTime")] public long RequestTime { get; set; }
        /// <summary>
        /// default! leaves Data null (or zero for a value type) until deserialization sets it. The
        /// callers in this document read .Data straight through, so a reply without data hands them
        /// null.
        /// </summary>
        [JsonPropertyName("data")] public T Data { get; set; } = default!;
    }

    /// <summary>
    /// A limit of LimitPerInterval requests per IntervalMilliseconds.
    /// </summary>
    public class BitgetRateLimitModel(int limitPerInterval, int intervalMilliseconds = 1000, decimal percentageQueueLengthToNotify = 0.8m)
    {
        /// <summary>
        /// Built with the primary constructor's arguments as given, with no range checks; new(20)
        /// in the sync context means 20 requests per the default 1000 ms.
        /// </summary>
        public int LimitPerInterval { get; } = limitPerInterval;
        public int IntervalMilliseconds { get; } = intervalMilliseconds;
        /// <summary>
        /// Defaults to 0.8m and is stored as passed; nothing here keeps it between 0 and 1.
        /// </summary>
        public decimal PercentageQueueLengthToNotify { get; } = percentageQueueLengthToNotify;
    }

    /// <summary>
    /// GET /api/v2/spot/public/symbols; precisions are decimal places.
    /// </summary>
    public class Bitget_Spot_Symbol
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("baseCoin")] public string BaseCoin { get; set; } = "";
        [JsonPropertyName("quoteCoin")] public string QuoteCoin { get; set; } = "";
        /// <summary>
        /// The trade limits are nullable and stay null when the reply leaves them out, so callers
        /// must handle a missing minimum or maximum.
        /// </summary>
        [JsonPropertyName("minTradeAmount")] public decimal? MinTradeAmount { get; set; }
        [JsonPropertyName("maxTradeAmount")] public decimal? MaxTradeAmount { get; set; }
        [JsonPropertyName("minTradeUSDT")] public decimal? MinTradeUSDT { get; set; }
        /// <summary>
        /// Precisions count decimal places, so a PricePrecision of 2 means a price step of 0.01 and
        /// 0 means whole units; an absent field reads as 0.
        /// </summary>
        [JsonPropertyName("pricePrecision")] public int PricePrecision { get; set; }
        [JsonPropertyName("quantityPrecision")] public int QuantityPrecision { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
    }

    /// <summary>
    /// GET /api/v2/mix/market/contracts: a USDT-margined perpetual; sizes in the base coin.
    /// </summary>
    public class Bitget_Contract
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("baseCoin")] public string BaseCoin { get; set; } = "";
        [JsonPropertyName("quoteCoin")] public string QuoteCoin { get; set; } = "";
        /// <summary>
        /// Nullable like the spot limits, so a contract without a minimum size or multiplier yields
        /// null rather than 0.
        /// </summary>
        [JsonPropertyName("minTradeNum")] public decimal? MinTradeNum { get; set; }
        [JsonPropertyName("sizeMultiplier")] public decimal? SizeMultiplier { get; set; }
        /// <summary>
        /// A plain int, so a reply without pricePlace gives 0 decimal places.
        /// </summary>
        [JsonPropertyName("pricePlace")] public int PricePlace { get; set; }
        [JsonPropertyName("symbolStatus")] public string? SymbolStatus { get; set; }
        [JsonPropertyName("fundInterval")] public int? FundInterval { get; set; }
    }

    /// <summary>
    /// A spot or contract ticker, over REST or the "ticker" channel.
    /// </summary>
    public class Bitget_Ticker
    {
        /// <summary>
        /// Either key may carry the instrument's name, and both are nullable, so read Name rather
        /// than either field.
        /// </summary>
        [JsonPropertyName("symbol")] public string? Symbol { get; set; }
        [JsonPropertyName("instId")] public string? InstId { get; set; }
        [JsonPropertyName("lastPr")] public decimal? LastPr { get; set; }
        [JsonPropertyName("bidPr")] public decimal? BidPr { get; set; }
        [JsonPropertyName("bidSz")] public decimal? BidSz { get; set; }
        [JsonPropertyName("askPr")] public decimal? AskPr { get; set; }
        [JsonPropertyName("askSz")] public decimal? AskSz { get; set; }
        [JsonPropertyName("high24h")] public decimal? High24h { get; set; }
        [JsonPropertyName("low24h")] public decimal? Low24h { get; set; }
        [JsonPropertyName("change24h")] public decimal? Change24h { get; set; }
        [JsonPropertyName("baseVolume")] public decimal? BaseVolume { get; set; }
        [JsonPropertyName("markPrice")] public decimal? MarkPrice { get; set; }
        [JsonPropertyName("indexPrice")] public decimal? IndexPrice { get; set; }
        [JsonPropertyName("fundingRate")] public decimal? FundingRate { get; set; }
        [JsonPropertyName("holdingAmount")] public decimal? HoldingAmount { get; set; }

        /// <summary>
        /// Tries Symbol, then InstId, then "". For example, a push with only instId "BTCUSDT" gives
        /// "BTCUSDT", and one with neither key gives an empty name. JsonIgnore keeps this computed
        /// value out of any serialized output.
        /// </summary>
        [JsonIgnore] public string Name => Symbol ?? InstId ?? "";
    }

    /// <summary>
    /// Names one stream subscription by instrument type, channel and instrument id; the strings
    /// start as "", so an unset field is sent empty.
    /// </summary>
    public class Bitget_Socket_Argument
    {
        [JsonPropertyName("instType")] public string InstType { get; set; } = "";
        [JsonPropertyName("channel")] public string Channel { get; set; } = "";
        [JsonPropertyName("instId")] public string InstId { get; set; } = "";
    }

    /// <summary>
    /// Every member is nullable, so a frame that has only an event, or only arg and data, still
    /// deserializes, and a handler must null-check each member.
    /// </summary>
    public class Bitget_Socket_Message
    {
        [JsonPropertyName("event")] public string? Event { get; set; }
        [JsonPropertyName("arg")] public Bitget_Socket_Argument? Arg { get; set; }
        /// <summary>
        /// Typed as a ticker list, so a push on any other channel deserializes only the fields that
        /// match Bitget_Ticker.
        /// </summary>
        [JsonPropertyName("data")] public List<Bitget_Ticker>? Data { get; set; }
    }

    /// <summary>
    /// GET /api/v2/spot/account/info: the user id and the key's permissions.
    /// </summary>
    public class Bitget_Account_Info
    {
        /// <summary>
        /// BitgetPrivateExchange copies this value onto the requestor's key during Init and returns
        /// it from ValidateApiKey.
        /// </summary>
        [JsonPropertyName("userId")] public long UserId { get; set; }
        /// <summary>
        /// Null when the reply has no authorities; ValidateApiKey then reports null permissions
        /// instead of an empty string.
        /// </summary>
        [JsonPropertyName("authorities")] public List<string>? Authorities { get; set; }
    }

    public class Bitget_Trade
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("tradeId")] public string TradeId { get; set; } = "";
        [JsonPropertyName("side")] public string Side { get; set; } = "";
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("size")] public decimal Size { get; set; }
        /// <summary>
        /// Ts is kept as the raw 64-bit number from the reply, with no conversion to a date.
        /// </summary>
        [JsonPropertyName("ts")] public long Ts { get; set; }
    }

    public class Bitget_Asset
    {
        [JsonPropertyName("coin")] public string Coin { get; set; } = "";
        [JsonPropertyName("available")] public decimal Available { get; set; }
        [JsonPropertyName("frozen")] public decimal Frozen { get; set; }
        [JsonPropertyName("locked")] public decimal Locked { get; set; }
    }

    public class Bitget_Sub_Account_Assets
    {
        [JsonPropertyName("userId")] public long UserId { get; set; }
        /// <summary>
        /// Starts as an empty list, so a sub-account entry without assetsList still enumerates
        /// safely.
        /// </summary>
        [JsonPropertyName("assetsList")] public List<Bitget_Asset> AssetsList { get; set; } = [];
    }

    public class Bitget_Futures_Account
    {
        [JsonPropertyName("marginCoin")] public string MarginCoin { get; set; } = "";
        [JsonPropertyName("available")] public decimal Available { get; set; }
        [JsonPropertyName("locked")] public decimal Locked { get; set; }
        [JsonPropertyName("accountEquity")] public decimal AccountEquity { get; set; }
    }

    public class Bitget_Order
    {
        [JsonPropertyName("orderId")] public string OrderId { get; set; } = "";
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("side")] public string Side { get; set; } = "";
        /// <summary>
        /// Price is nullable, while Size is a plain decimal and reads 0 when absent.
        /// </summary>
        [JsonPropertyName("price")] public decimal? Price { get; set; }
        [JsonPropertyName("size")] public decimal Size { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }
}
