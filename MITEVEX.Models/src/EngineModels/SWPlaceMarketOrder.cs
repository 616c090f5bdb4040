namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A market order.
/// </summary>
public class SWPlaceMarketOrder : SWPlaceOrder
{
}
