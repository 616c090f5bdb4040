/*
 * Shows a participation-rate (POV) order's parameters read-only by copying each field from
 * POVParams in the constructor. The interval is turned into a display string. It has no currency
 * conversion and no subscriptions.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;

public class POVParametersViewModel : AlgoParametersViewModelBase
{
    public POVParametersViewModel(POVParams algoParam)
        : base(algoParam)
    {
        ParticipationRate = algoParam.ParticipationRate;
        // The interval seconds become a TimeSpan, and TimeUtils renders it as text.
        Cadence = TimeUtils.GetTimeStringFromSpan(TimeSpan.FromSeconds(algoParam.IntervalInSeconds));
        // True whenever TimeVariability has a value, including zero.
        RandomiseCadence = algoParam.TimeVariability.HasValue;
        OrderType = algoParam.OrderType;
        MaxSlippage = algoParam.MaxSlippage;
        PriceLimit = algoParam.LimitPrice;
        WouldFillPrice = algoParam.WouldFillPrice;
    }

    public override ExecutionAlgoName AlgoName => ExecutionAlgoName.POV;

    public decimal ParticipationRate { get; }

    public string Cadence { get; }

    public bool RandomiseCadence { get; }

    public POVOrderTypes OrderType { get; }

    public decimal? MaxSlippage { get; }

    public decimal? PriceLimit { get; }

    public decimal? WouldFillPrice { get; }
}
