/*
 * The wire shapes of the simulated exchange. It holds the REST paths, the public payloads
 * (instruments, book, trades, ticker, candles), the request bodies for placing, amending and
 * cancelling orders and for setting leverage, and the account's replies (orders with their fills,
 * balances, positions, leverage, errors). All are mutable property bags whose strings start empty
 * and whose lists start new. SimExchangeOrderMessage.From is the one conversion, from an internal
 * SimExchangeOrder into the shape a client receives. SimExchangeException carries the exchange's
 * refusals.
 */
using MITEVEX.Engine.Exchanges.SimExchange.Matching;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// The simulated exchange's REST paths. Private paths act for the account of the calling API key.
/// </summary>
public static class SimExchangeEndpoints
{
    /// <summary>
    /// The first four paths are read with unauthenticated GETs by the market data provider.
    /// </summary>
    public const string Instruments = "/api/v1/instruments";
    public const string Ticker = "/api/v1/ticker";
    public const string OrderBook = "/api/v1/orderbook";
    public const string Candles = "/api/v1/candles";
    /// <summary>
    /// Order, AmendOrder, CancelOrder and Leverage are POSTed with a JSON body. Orders, Fills,
    /// Balances and Positions are read with authenticated GETs.
    /// </summary>
    public const string Order = "/api/v1/order";
    public const string AmendOrder = "/api/v1/order/amend";
    public const string CancelOrder = "/api/v1/order/cancel";
    public const string Orders = "/api/v1/orders";
    public const string Fills = "/api/v1/fills";
    public const string Balances = "/api/v1/balances";
    public const string Positions = "/api/v1/positions";
    public const string Leverage = "/api/v1/leverage";
}

/// <summary>
/// One tradeable symbol as the exchange lists it. Symbol is the key under which the market data
/// provider stores it.
/// </summary>
public class SimExchangeInstrumentInfo
{
    public string Symbol { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = string.Empty;
    public string QuoteCurrency { get; set; } = string.Empty;
    public string SettlementCurrency { get; set; } = string.Empty;
    /// <summary>
    /// IsPerpetual separates perpetual instruments from spot ones. The engine adapter trades only
    /// these two kinds.
    /// </summary>
    public bool IsPerpetual { get; set; }
    public bool Tradeable { get; set; }
    public decimal MinQuantity { get; set; }
    public decimal MaxQuantityLimit { get; set; }
    public decimal MaxQuantityMarket { get; set; }
    public decimal PriceStepSize { get; set; }
    public decimal QuantityStepSize { get; set; }
    public bool PostOnlySupported { get; set; }
    public bool MarketOrdersSupported { get; set; }
    public bool CanDoNativeAmendOrder { get; set; }
    public bool CanCancelAdvancedOrder { get; set; }
    public bool MarginModeRequired { get; set; }
    public bool ReduceOnlyMarketSupported { get; set; }
    /// <summary>
    /// Empty unless the exchange lists the supported time-in-force values.
    /// </summary>
    public List<TimeInForce> SupportedTimeInForce { get; set; } = new();
    public decimal LastPrice { get; set; }
    public decimal Volume24h { get; set; }
}

/// <summary>
/// Book levels as [price, quantity], best first.
/// </summary>
public class SimExchangeBookMessage
{
    /// <summary>
    /// The same symbol is the key the provider uses to route this book to its subscribers.
    /// </summary>
    public string Symbol { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public DateTime TimestampUTC { get; set; }
    /// <summary>
    /// Each side is its own list, so an empty list stands for an empty side of the book.
    /// </summary>
    public List<decimal[]> Bids { get; set; } = new();
    public List<decimal[]> Asks { get; set; } = new();
}

public class SimExchangeTradeMessage
{
    public string Symbol { get; set; } = string.Empty;
    public long TradeId { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public bool TakerIsBuy { get; set; }
    public DateTime TimestampUTC { get; set; }
}

public class SimExchangeTickerMessage
{
    public string Symbol { get; set; } = string.Empty;
    /// <summary>
    /// The best prices and sizes are nullable so that a missing side can be sent as no value.
    /// </summary>
    public decimal? BestBid { get; set; }
    public decimal? BestBidSize { get; set; }
    public decimal? BestAsk { get; set; }
    public decimal? BestAskSize { get; set; }
    public decimal LastPrice { get; set; }
    /// <summary>
    /// Mid of the best bid and ask, or the last price when a side is empty.
    /// </summary>
    public decimal MarkPrice { get; set; }
    public decimal Volume24h { get; set; }
    public decimal High24h { get; set; }
    public decimal Low24h { get; set; }
    /// <summary>
    /// The open of the first candle of the last 24 hours, or the last price when there is none.
    /// </summary>
    public decimal Open24h { get; set; }
    public DateTime TimestampUTC { get; set; }
}

public class SimExchangeCandleMessage
{
    public string Symbol { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the one-minute interval. Together with Symbol it forms the candle subscription
    /// key that the provider rebuilds on receipt.
    /// </summary>
    public string Interval { get; set; } = SimExchangeCandles.OneMinute;
    public DateTime StartUTC { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public decimal Volume { get; set; }
    public bool Final { get; set; }
}

/// <summary>
/// Quantity is unsigned and the side is carried by IsBuy. The engine adapter sends the absolute
/// size and derives IsBuy from the sign. Price is only filled in for limit orders.
/// </summary>
public class SimExchangeOrderRequest
{
    public string Symbol { get; set; } = string.Empty;
    public bool IsBuy { get; set; }
    public OrderType OrderType { get; set; } = OrderType.Limit;
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public TimeInForce TimeInForce { get; set; } = TimeInForce.GoodTillCancel;
    public bool PostOnly { get; set; }
    public bool ReduceOnly { get; set; }
    public DateTime? ExpiryDateTimeUTC { get; set; }
    /// <summary>
    /// Sent by the engine adapter as its own client id, so updates can be matched back to the
    /// engine's orders.
    /// </summary>
    public string ClientOrderId { get; set; } = string.Empty;
}

/// <summary>
/// Both fields are nullable so a request can carry only one change; the adapter sends a null
/// quantity when none is given.
/// </summary>
public class SimExchangeAmendRequest
{
    public string OrderId { get; set; } = string.Empty;
    public decimal? Price { get; set; }
    public decimal? Quantity { get; set; }
}

public class SimExchangeCancelRequest
{
    public string OrderId { get; set; } = string.Empty;
}

public class SimExchangeLeverageRequest
{
    public string Symbol { get; set; } = string.Empty;
    public decimal Leverage { get; set; }
}

/// <summary>
/// TradeId is a string, and the engine adapter uses it as the key that drops fills it already
/// holds.
/// </summary>
public class SimExchangeFillMessage
{
    public string TradeId { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public string ClientOrderId { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public bool IsBuy { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// Unsigned like the order's quantity; IsBuy gives the side.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Fee { get; set; }
    public string FeeCurrency { get; set; } = string.Empty;
    public bool IsMaker { get; set; }
    public DateTime ExecutedUTC { get; set; }
}

/// <summary>
/// An order as the account sees it. Fills lists the trades this update reports, not the order's
/// whole history.
/// </summary>
public class SimExchangeOrderMessage
{
    /// <summary>
    /// Filled from the internal order id's ToString.
    /// </summary>
    public string OrderId { get; set; } = string.Empty;
    public string ClientOrderId { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public bool IsBuy { get; set; }
    public OrderType OrderType { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public decimal FilledQuantity { get; set; }
    public decimal AverageFillPrice { get; set; }
    public decimal Fees { get; set; }
    public TimeInForce TimeInForce { get; set; }
    public bool PostOnly { get; set; }
    public bool ReduceOnly { get; set; }
    public OrderState State { get; set; }
    /// <summary>
    /// Only set when From is given a reason.
    /// </summary>
    public string? RejectReason { get; set; }
    public DateTime CreatedUTC { get; set; }
    public DateTime UpdatedUTC { get; set; }
    public List<SimExchangeFillMessage> Fills { get; set; } = new();

    /// <summary>
    /// Unwraps the Price and Quantity value types into plain decimals. Fills is left empty for the
    /// caller to add the trades this update reports. A market order's Price is copied as stored,
    /// though it is unused there.
    /// </summary>
    public static SimExchangeOrderMessage From(SimExchangeOrder order, string? rejectReason = null) => new()
    {
        OrderId = order.Id.ToString(),
        ClientOrderId = order.ClientOrderId,
        Symbol = order.SymbolExchange,
        IsBuy = order.IsBuy,
        OrderType = order.OrderType,
        Price = order.Price.Value,
        Quantity = order.Quantity.Value,
        FilledQuantity = order.FilledQuantity.Value,
        AverageFillPrice = order.AverageFillPrice,
        Fees = order.FeesPaid,
        TimeInForce = order.TimeInForce,
        PostOnly = order.PostOnly,
        ReduceOnly = order.ReduceOnly,
        State = order.State,
        RejectReason = rejectReason,
        CreatedUTC = order.CreatedUTC,
        UpdatedUTC = order.UpdatedUTC,
    };
}

public class SimExchangeBalanceMessage
{
    public string Currency { get; set; } = string.Empty;
    /// <summary>
    /// Wallet balance: deposits plus realised results less fees.
    /// </summary>
    public decimal Total { get; set; }
    /// <summary>
    /// What open orders and position margin hold back from the wallet.
    /// </summary>
    public decimal Locked { get; set; }
    /// <summary>
    /// Read by the engine adapter into its balance's available figure.
    /// </summary>
    public decimal Available { get; set; }
    /// <summary>
    /// The engine adapter adds this to Total for net asset value, so a Total of 1000 and an
    /// UnrealisedPnl of -50 give 950.
    /// </summary>
    public decimal UnrealisedPnl { get; set; }
    public DateTime UpdatedUTC { get; set; }
}

public class SimExchangePositionMessage
{
    public string Symbol { get; set; } = string.Empty;
    /// <summary>
    /// Signed: positive long, negative short.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal EntryPrice { get; set; }
    public decimal MarkPrice { get; set; }
    public decimal Leverage { get; set; }
    public decimal InitialMargin { get; set; }
    public decimal UnrealisedPnl { get; set; }
    public decimal RealisedPnl { get; set; }
    /// <summary>
    /// Null when there is no liquidation price; the engine adapter then leaves the distance from
    /// mark unset.
    /// </summary>
    public decimal? LiquidationPrice { get; set; }
    public string SettlementCurrency { get; set; } = string.Empty;
    public DateTime UpdatedUTC { get; set; }
}

public class SimExchangeLeverageMessage
{
    public string Symbol { get; set; } = string.Empty;
    public decimal Leverage { get; set; }
}

public class SimExchangeErrorMessage
{
    /// <summary>
    /// The error text of a refused request.
    /// </summary>
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// A refusal of the simulated exchange, answered with HTTP 400 and the message as error.
/// </summary>
public class SimExchangeException : Exception
{
    /// <summary>
    /// Carries only a message; the refusal's detail lives in that text.
    /// </summary>
    public SimExchangeException(string message) : base(message) { }
}
