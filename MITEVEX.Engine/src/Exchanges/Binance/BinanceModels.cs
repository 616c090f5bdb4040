using System.Text.Json;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// Binance's three markets: spot, USDⓈ-M futures (fapi) and COIN-M futures (dapi). Each has its own
/// REST path prefix and stream host.
/// </summary>
public enum Binance_Market
{
    Spot,
    UsdtFutures,
    CoinFutures,
}

public class Binance_ExchangeInfo
{
    public List<Binance_Symbol> Symbols { get; set; } = [];
}

public class Binance_Symbol
{
    public string Symbol { get; set; } = "";
    /// <summary>
    /// Spot's "status"; the futures name it "contractStatus" (COIN-M) or "status" (USDⓈ-M).
    /// </summary>
    public string? Status { get; set; }
    public string? ContractStatus { get; set; }
    public string? ContractType { get; set; }
    public string BaseAsset { get; set; } = "";
    public string QuoteAsset { get; set; } = "";
    public string? MarginAsset { get; set; }
    public decimal? ContractSize { get; set; }
    public List<Binance_Filter> Filters { get; set; } = [];

    public bool Trading => (ContractStatus ?? Status) == "TRADING";
    public Binance_Filter? Filter(string type) => Filters.FirstOrDefault(f => f.FilterType == type);
}

/// <summary>
/// A symbol's filter: PRICE_FILTER (tickSize), LOT_SIZE (minQty, maxQty, stepSize),
/// NOTIONAL / MIN_NOTIONAL (minNotional).
/// </summary>
public class Binance_Filter
{
    public string FilterType { get; set; } = "";
    public decimal? TickSize { get; set; }
    public decimal? MinQty { get; set; }
    public decimal? MaxQty { get; set; }
    public decimal? StepSize { get; set; }
    public decimal? MinNotional { get; set; }
    public decimal? Notional { get; set; }
}

/// <summary>
/// A 24 hour ticker, over REST and as the @ticker stream's event (whose fields are letters).
/// </summary>
public class Binance_Ticker
{
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
    [JsonPropertyName("lastPrice")] public decimal? LastPrice { get; set; }
    [JsonPropertyName("bidPrice")] public decimal? BidPrice { get; set; }
    [JsonPropertyName("bidQty")] public decimal? BidQty { get; set; }
    [JsonPropertyName("askPrice")] public decimal? AskPrice { get; set; }
    [JsonPropertyName("askQty")] public decimal? AskQty { get; set; }
    [JsonPropertyName("volume")] public decimal? Volume { get; set; }
    [JsonPropertyName("highPrice")] public decimal? HighPrice { get; set; }
    [JsonPropertyName("lowPrice")] public decimal? LowPrice { get; set; }
    [JsonPropertyName("priceChangePercent")] public decimal? PriceChangePercent { get; set; }

    [JsonPropertyName("s")] public string StreamSymbol { set => Symbol = value; }
    [JsonPropertyName("c")] public decimal? StreamLastPrice { set => LastPrice = value; }
    [JsonPropertyName("b")] public decimal? StreamBidPrice { set => BidPrice = value; }
    [JsonPropertyName("B")] public decimal? StreamBidQty { set => BidQty = value; }
    [JsonPropertyName("a")] public decimal? StreamAskPrice { set => AskPrice = value; }
    [JsonPropertyName("A")] public decimal? StreamAskQty { set => AskQty = value; }
    [JsonPropertyName("v")] public decimal? StreamVolume { set => Volume = value; }
    [JsonPropertyName("h")] public decimal? StreamHighPrice { set => HighPrice = value; }
    [JsonPropertyName("l")] public decimal? StreamLowPrice { set => LowPrice = value; }
    [JsonPropertyName("P")] public decimal? StreamPriceChangePercent { set => PriceChangePercent = value; }
}

/// <summary>
/// The latest price of a symbol (/ticker/price).
/// </summary>
public class Binance_PriceTicker
{
    public string Symbol { get; set; } = "";
    public decimal Price { get; set; }
}

public class Binance_FundingRate
{
    public string Symbol { get; set; } = "";
    public decimal FundingRate { get; set; }
    public long FundingTime { get; set; }
}

/// <summary>
/// A trade event: spot's @trade or the futures' @aggTrade. m is true when the buyer was the maker.
/// </summary>
public class Binance_Trade
{
    [JsonPropertyName("s")] public string Symbol { get; set; } = "";
    [JsonPropertyName("t")] public long? TradeId { get; set; }
    [JsonPropertyName("a")] public long? AggregateTradeId { get; set; }
    [JsonPropertyName("p")] public decimal Price { get; set; }
    [JsonPropertyName("q")] public decimal Quantity { get; set; }
    [JsonPropertyName("T")] public long TradeTime { get; set; }
    [JsonPropertyName("m")] public bool BuyerIsMaker { get; set; }
}

/// <summary>
/// A partial book (@depth20@100ms, or /depth over REST): the whole top of the book each time.
/// The futures stream names the sides b and a.
/// </summary>
public class Binance_Depth
{
    [JsonPropertyName("lastUpdateId")] public long LastUpdateId { get; set; }
    [JsonPropertyName("bids")] public List<List<decimal>> Bids { get; set; } = [];
    [JsonPropertyName("asks")] public List<List<decimal>> Asks { get; set; } = [];
    [JsonPropertyName("b")] public List<List<decimal>> StreamBids { set => Bids = value; }
    [JsonPropertyName("a")] public List<List<decimal>> StreamAsks { set => Asks = value; }
    [JsonPropertyName("u")] public long StreamUpdateId { set => LastUpdateId = value; }
}

/// <summary>
/// A combined stream's frame: the stream's name and its event.
/// </summary>
public class Binance_StreamMessage
{
    [JsonPropertyName("stream")] public string? Stream { get; set; }
    [JsonPropertyName("data")] public JsonElement Data { get; set; }
}

/// <summary>
/// What the key may do (/sapi/v1/account/apiRestrictions).
/// </summary>
public class Binance_ApiRestrictions
{
    public bool IpRestrict { get; set; }
    public long? CreateTime { get; set; }
    public bool EnableReading { get; set; }
    public bool EnableSpotAndMarginTrading { get; set; }
    public bool EnableFutures { get; set; }
    public bool EnableMargin { get; set; }
    public bool EnableWithdrawals { get; set; }
    public bool EnableInternalTransfer { get; set; }
    public bool PermitsUniversalTransfer { get; set; }
}

public class Binance_Error
{
    public int? Code { get; set; }
    public string? Msg { get; set; }
}

/// <summary>
/// One pair of the all-market mini ticker stream (!miniTicker@arr).
/// </summary>
public class Binance_MiniTicker
{
    [JsonPropertyName("s")] public string Symbol { get; set; } = "";
    [JsonPropertyName("c")] public decimal Close { get; set; }
    [JsonPropertyName("v")] public decimal? Volume { get; set; }
}

public static class BinanceStatics
{
    /// <summary>
    /// The symbol under which a converter-price subscription gets every spot pair's price.
    /// </summary>
    public const string DummyCurrencyConverterSymbolSW = "BINANCE-ALL-CURRENCY-CONVERTER-PRICES";
}
