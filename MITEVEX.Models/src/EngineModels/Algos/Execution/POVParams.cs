/*
 * Settings for the POV algo: participation rate, interval in seconds, order type, and optional
 * limit price, would-fill price, time variability and maximum slippage.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class POVParams : ExecutionAlgoParameters
{
    public decimal ParticipationRate { get; set; }
    public int IntervalInSeconds { get; set; }
    public POVOrderTypes OrderType { get; set; }
    public decimal? LimitPrice { get; set; }
    public decimal? WouldFillPrice { get; set; }
    public decimal? TimeVariability { get; set; }
    public decimal? MaxSlippage { get; set; }
}
