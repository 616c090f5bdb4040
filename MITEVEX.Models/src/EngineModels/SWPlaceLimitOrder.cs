namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A limit order at Price; ExpiryDateTimeUTC applies to good-till-date orders.
/// </summary>
public class SWPlaceLimitOrder : SWPlaceOrder
{
    public decimal Price { get; set; }
    public bool PostOnly { get; set; }
    public TimeInForce TimeInForce { get; set; }
    public DateTime? ExpiryDateTimeUTC { get; set; }
}
