/*
 * Holds the SmartTWAP settings together with the expected values the algo can report, kept as
 * three integer-keyed decimal maps for upper, target and lower levels.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class SmartTWAPExpectations : AlgoExpectations
{
    /// <summary>
    /// With private setters and JsonInclude, deserialization can replace each map, while outside
    /// code can only change the entries of the existing maps.
    /// </summary>
    [JsonInclude]
    public Dictionary<int, decimal> Upper { get; private set; } = new();
    [JsonInclude]
    public Dictionary<int, decimal> Target { get; private set; } = new();
    [JsonInclude]
    public Dictionary<int, decimal> Lower { get; private set; } = new();
}

public class SmartTWAPParams : ExecutionAlgoParameters
{
    public int TotalTimeSpanInSeconds { get; set; }

    /// <summary>
    /// The settings cover the total time span, a deviation percent, optional limit, would-fill and
    /// slippage caps, size bounds, post-only, and a choice between an end time and a duration.
    /// </summary>
    public decimal DeviationPercent { get; set; }

    public decimal? LimitPrice { get; set; }

    public decimal? WouldFillPrice { get; set; }

    public decimal? MaxSlippage { get; set; }
    public bool PostOnly { get; set; }
    public decimal? MinOrderSize { get; set; }
    public decimal? MaxOrderSize { get; set; }
    public bool OverrideEndTimeWithDuration { get; set; }
    public int DurationInMinutes { get; set; }
    public double EndTimeInUTC { get; set; }
}
