using MITEVEX.Engine.Exchanges.SimExchange.Matching;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.SimExchange;

/// <summary>
/// An order inside the simulated exchange. OpenQuantity is what still rests or can still trade;
/// FilledQuantity plus OpenQuantity equals Quantity until the order is cancelled.
/// </summary>
public class SimExchangeOrder
{
    public OrderId Id { get; set; }
    public string ClientOrderId { get; set; } = string.Empty;
    /// <summary>
    /// The account (API key unique id) the order belongs to.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    public int Symbol { get; set; }
    public string SymbolExchange { get; set; } = string.Empty;
    public bool IsBuy { get; set; }
    public OrderType OrderType { get; set; } = OrderType.Limit;
    /// <summary>
    /// The limit price; unused for market orders.
    /// </summary>
    public Price Price { get; set; }
    public Quantity Quantity { get; set; }
    public Quantity OpenQuantity { get; set; }
    public Quantity FilledQuantity { get; set; }
    /// <summary>
    /// Quantity-weighted price of the fills so far; zero before the first fill.
    /// </summary>
    public decimal AverageFillPrice { get; set; }
    public decimal FeesPaid { get; set; }
    public TimeInForce TimeInForce { get; set; } = TimeInForce.GoodTillCancel;
    public bool PostOnly { get; set; }
    public bool ReduceOnly { get; set; }
    /// <summary>
    /// Expiry of a good-till-date order as Unix seconds.
    /// </summary>
    public int? GoodTillDate { get; set; }
    public short FeeId { get; set; }
    public OrderState State { get; set; } = OrderState.Received;
    public DateTime CreatedUTC { get; set; }
    public DateTime UpdatedUTC { get; set; }

    public bool IsActive => State is OrderState.Received or OrderState.Open or OrderState.PartFilled;

    public void ApplyFill(Price price, Quantity quantity, decimal fee)
    {
        decimal filledBefore = FilledQuantity.Value;
        FilledQuantity = filledBefore + quantity.Value;
        OpenQuantity = OpenQuantity.Value - quantity.Value;
        AverageFillPrice = (AverageFillPrice * filledBefore + price.Value * quantity.Value) / FilledQuantity.Value;
        FeesPaid += fee;
        State = OpenQuantity.Value == 0 ? OrderState.Filled : OrderState.PartFilled;
    }

    public SimExchangeOrder Clone() => (SimExchangeOrder)MemberwiseClone();
}
