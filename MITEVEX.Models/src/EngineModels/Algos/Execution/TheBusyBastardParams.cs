/*
 * Settings for the TheBusyBastard algo: total time span, deviation percent, order count and a cap
 * on active orders.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class TheBusyBastardParams : ExecutionAlgoParameters
{
    public int TotalTimeSpanInSeconds { get; set; }

    public decimal DeviationPercent { get; set; }

    public int NumOrders { get; set; }

    public int MaxNumActiveOrders { get; set; }
}
