using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Utilities;

/// <summary>
/// A limit order of a backtest, placed at DateTime with a fractional stop loss (0.02 is 2 %).
/// </summary>
public class SWPlaceBacktestingLimitOrder : SWPlaceLimitOrder
{
    public DateTime DateTime { get; set; }
    public decimal StopLossPercentage { get; set; }
}
