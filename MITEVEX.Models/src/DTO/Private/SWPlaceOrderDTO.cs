using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// An order request as it travels to a trading server: a market or limit order on one account.
/// The limit-only fields are null on market orders.
/// </summary>
public class SWPlaceOrderDTO
{
    public string ApiKeyUniqueId { get; set; }
    public string SymbolSW { get; set; }
    public OrderType OrderType { get; set; }
    public OrderSide OrderSide { get; set; }
    public decimal Quantity { get; set; }
    public MarginMode MarginMode { get; set; }
    public bool ReduceOnly { get; set; }
    public decimal? Price { get; set; }
    public TimeInForce? TimeInForce { get; set; }
    public bool? PostOnly { get; set; }
    public DateTime? ExpiryDateTimeUTC { get; set; }
}

/// <summary>
/// A cancel request as it travels to a trading server.
/// </summary>
public class SWCancelOrderDTO
{
    public SWCancelOrderDTO()
    {
    }

    public SWCancelOrderDTO(SWCancelOrder cancelOrder)
    {
        ApiKeyUniqueId = cancelOrder.ApiKeyUniqueId;
        OrderId = cancelOrder.OrderId;
    }

    public string ApiKeyUniqueId { get; set; }
    public string OrderId { get; set; }
}
