using MITEVEX.Engine.Exchanges.SimExchange.Matching;

namespace MITEVEX.Engine.Exchanges.SimExchange;

public enum SimExchangeOrderMatchingResultStatus
{
    /// <summary>The order rests in the book without a fill.</summary>
    OrderAccepted,
    /// <summary>The order traded in part; the rest rests in the book.</summary>
    OrderPartiallyFilled,
    OrderFilled,
    /// <summary>The order was cancelled: by request, on expiry, or the unfilled rest of an
    /// immediate-or-cancel or market order (Fills then holds what did trade).</summary>
    OrderCancelled,
    OrderNotFound,
    PostOnlyRejected,
    FillOrKillRejected,
    /// <summary>A market order that found nothing to trade against.</summary>
    NoLiquidity,
    InvalidOrder,
    DuplicateOrder,
}

/// <summary>
/// One trade between a resting (maker) order and an incoming (taker) order, at the maker's price.
/// </summary>
public record SimExchangeFill(SimExchangeOrder Maker, SimExchangeOrder Taker, Price Price, Quantity Quantity, decimal MakerFee, decimal TakerFee, DateTime ExecutedUTC)
{
    public long TradeId { get; init; }
}

/// <summary>
/// The outcome of adding an order: its final status and the trades it made, oldest first.
/// </summary>
public class SimExchangeOrderMatchingResult
{
    public SimExchangeOrderMatchingResultStatus Status { get; set; }
    public SimExchangeOrder Order { get; set; } = null!;
    public List<SimExchangeFill> Fills { get; } = new();
    public string? Error { get; set; }

    public bool Rejected => Status is SimExchangeOrderMatchingResultStatus.PostOnlyRejected
        or SimExchangeOrderMatchingResultStatus.FillOrKillRejected
        or SimExchangeOrderMatchingResultStatus.InvalidOrder
        or SimExchangeOrderMatchingResultStatus.DuplicateOrder
        or SimExchangeOrderMatchingResultStatus.NoLiquidity;
}
