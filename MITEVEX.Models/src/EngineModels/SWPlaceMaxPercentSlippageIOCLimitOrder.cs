namespace MITEVEX.Models.EngineModels;

/// <summary>
/// An immediate-or-cancel limit order priced at most MaxSlippageInPercent through the best price.
/// </summary>
public class SWPlaceMaxPercentSlippageIOCLimitOrder : SWPlaceOrder
{
    public decimal MaxSlippageInPercent { get; set; }
    public TimeInForce TimeInForce { get; set; } = TimeInForce.ImmediateOrCancel;
}
