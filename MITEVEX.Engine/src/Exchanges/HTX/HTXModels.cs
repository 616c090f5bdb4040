using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.HTX
{
    /// <summary>
    /// The v1 REST envelope: {"status": "ok"|"error", "data": ..., "err-code", "err-msg"}; v2 replies
    /// carry "code" (200 is success) and "message" instead.
    /// </summary>
    public class HTX_Response<T>
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("err-code")] public string? ErrorCode { get; set; }
        [JsonPropertyName("err-msg")] public string? ErrorMessage { get; set; }
        [JsonPropertyName("code")] public int? Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("data")] public T Data { get; set; } = default!;
    }

    /// <summary>
    /// One pair of GET /v1/common/symbols; precisions are decimal places.
    /// </summary>
    public class HTX_Spot_Symbol
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("base-currency")] public string BaseCurrency { get; set; } = "";
        [JsonPropertyName("quote-currency")] public string QuoteCurrency { get; set; } = "";
        [JsonPropertyName("state")] public string? State { get; set; }
        [JsonPropertyName("api-trading")] public string? ApiTrading { get; set; }
        [JsonPropertyName("price-precision")] public int PricePrecision { get; set; }
        [JsonPropertyName("amount-precision")] public int AmountPrecision { get; set; }
        [JsonPropertyName("value-precision")] public int ValuePrecision { get; set; }
        [JsonPropertyName("min-order-value")] public decimal MinOrderValue { get; set; }
        [JsonPropertyName("max-order-value")] public decimal? MaxOrderValue { get; set; }
        [JsonPropertyName("min-order-amt")] public decimal MinOrderAmt { get; set; }
        [JsonPropertyName("limit-order-max-order-amt")] public decimal LimitOrderMaxOrderAmt { get; set; }
        [JsonPropertyName("sell-market-max-order-amt")] public decimal SellMarketMaxOrderAmt { get; set; }
        [JsonPropertyName("buy-market-max-order-value")] public decimal BuyMarketMaxOrderValue { get; set; }
    }

    /// <summary>
    /// One currency of GET /v2/reference/currencies.
    /// </summary>
    public class HTX_Spot_Currency
    {
        [JsonPropertyName("currency")] public string CurrencyCode { get; set; } = "";
        [JsonPropertyName("instStatus")] public string? InstStatus { get; set; }
    }

    /// <summary>
    /// GET /v2/market-status: 1 is normal, 2 halted, 3 cancel-only; halt times in milliseconds.
    /// </summary>
    public class HTX_Market_Status
    {
        [JsonPropertyName("marketStatus")] public int MarketStatus { get; set; }
        [JsonPropertyName("haltStartTime")] public long HaltStartTime { get; set; }
        [JsonPropertyName("haltEndTime")] public long HaltEndTime { get; set; }
    }

    /// <summary>
    /// A ticker from GET /market/tickers (symbol given) or market.$symbol.ticker (symbol taken from
    /// the channel, lastPrice only there); vol is the 24 hour turnover.
    /// </summary>
    public class HTX_Spot_Ticker
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("open")] public decimal Open { get; set; }
        [JsonPropertyName("high")] public decimal High { get; set; }
        [JsonPropertyName("low")] public decimal Low { get; set; }
        [JsonPropertyName("close")] public decimal Close { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("vol")] public decimal Vol { get; set; }
        [JsonPropertyName("bid")] public decimal Bid { get; set; }
        [JsonPropertyName("bidSize")] public decimal BidSize { get; set; }
        [JsonPropertyName("ask")] public decimal Ask { get; set; }
        [JsonPropertyName("askSize")] public decimal AskSize { get; set; }
        [JsonPropertyName("lastPrice")] public decimal LastPrice { get; set; }
    }

    public class HTX_Spot_BBO
    {
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("bid")] public decimal Bid { get; set; }
        [JsonPropertyName("bidSize")] public decimal BidSize { get; set; }
        [JsonPropertyName("ask")] public decimal Ask { get; set; }
        [JsonPropertyName("askSize")] public decimal AskSize { get; set; }
        [JsonPropertyName("quoteTime")] public long QuoteTime { get; set; }
    }

    public class HTX_Spot_Trade
    {
        [JsonPropertyName("tradeId")] public long TradeId { get; set; }
        [JsonPropertyName("ts")] public long Timestamp { get; set; }
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("direction")] public string Direction { get; set; } = "";
    }

    /// <summary>
    /// market.$symbol.trade.detail: the trades of one tick; the symbol is taken from the channel.
    /// </summary>
    public class HTX_Spot_Trade_Wrapper
    {
        [JsonIgnore] public string Symbol { get; set; } = "";
        [JsonPropertyName("data")] public List<HTX_Spot_Trade> Data { get; set; } = [];
    }

    /// <summary>
    /// A kline; id is its start in seconds, amount the base volume.
    /// </summary>
    public class HTX_Candle
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("open")] public decimal Open { get; set; }
        [JsonPropertyName("high")] public decimal High { get; set; }
        [JsonPropertyName("low")] public decimal Low { get; set; }
        [JsonPropertyName("close")] public decimal Close { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
    }

    public class HTX_WS_CandleMessage
    {
        public string Symbol { get; set; } = "";
        public string Period { get; set; } = "";
        public HTX_Candle? Tick { get; set; }
    }

    /// <summary>
    /// market.$symbol.mbp.150: an "update" from the feed (prevSeqNum links it to the one before) or
    /// the "snapshot" a request answers with; levels are [price, size], a size of 0 removing one.
    /// </summary>
    public class HTX_Spot_Market_By_Price
    {
        [JsonIgnore] public string Symbol { get; set; } = "";
        [JsonIgnore] public string Action { get; set; } = "";
        [JsonIgnore] public long Timestamp { get; set; }
        [JsonPropertyName("seqNum")] public long SeqNum { get; set; }
        [JsonPropertyName("prevSeqNum")] public long PrevSeqNum { get; set; }
        [JsonPropertyName("bids")] public List<List<decimal>> Bids { get; set; } = [];
        [JsonPropertyName("asks")] public List<List<decimal>> Asks { get; set; } = [];
    }

    /// <summary>
    /// One account of GET /v1/account/accounts.
    /// </summary>
    public class HTX_Account
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("state")] public string? State { get; set; }
    }
}
