/*
 * Shows a smart TWAP order's parameters read-only by copying them from SmartTWAPParams. The total
 * duration is turned into a display string. It has no reactive pipelines.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;

public class SmartTWAPParametersViewModel : AlgoParametersViewModelBase
{
    public SmartTWAPParametersViewModel(SmartTWAPParams algoParam)
        : base(algoParam)
    {
        // Convert.ToInt32 throws if the value falls outside int range. The TimeSpan constructor
        // carries whole seconds over into larger units, so 3600 becomes one hour.
        TotalTimeSpan = TimeUtils.GetTimeStringFromSpan(new TimeSpan(0, 0, Convert.ToInt32(algoParam.TotalTimeSpanInSeconds)));
        Deviation = algoParam.DeviationPercent;
        MaxSlippage = algoParam.MaxSlippage;
        PriceLimit = algoParam.LimitPrice;
        WouldFillPrice = algoParam.WouldFillPrice;
    }
    
    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.SmartTWAP;

    public string TotalTimeSpan { get; }

    public decimal Deviation { get; }

    public decimal? MaxSlippage { get; }

    public decimal? PriceLimit { get; }

    public decimal? WouldFillPrice { get; }
}
