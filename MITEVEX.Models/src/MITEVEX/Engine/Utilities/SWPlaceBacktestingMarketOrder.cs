using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Utilities;

/// <summary>
/// A market order of a backtest, placed at DateTime; a closing order fills at StopLossPrice.
/// </summary>
public class SWPlaceBacktestingMarketOrder : SWPlaceMarketOrder
{
    public DateTime DateTime { get; set; }
    public decimal StopLossPercentage { get; set; }
    public decimal? StopLossPrice { get; set; }
}
