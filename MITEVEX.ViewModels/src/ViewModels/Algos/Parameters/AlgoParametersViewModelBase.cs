/*
 * Base for per-algorithm parameter view models. It forwards the fields common to every algorithm
 * into the trade base class, and Create picks the concrete view model from the runtime type of the
 * parameters.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.Algos.Parameters;

public abstract class AlgoParametersViewModelBase : TradeParametersViewModelBase
{
    public abstract ExecutionAlgoName AlgoName { get; }

    /// <summary>
    /// Symbol, API key, side, total quantity and reduce-only go to TradeParametersViewModelBase.
    /// Subclasses then read only their own algorithm-specific fields.
    /// </summary>
    protected AlgoParametersViewModelBase(ExecutionAlgoParameters algoParam) : base(algoParam.SymbolSW, algoParam.ApiKeyDTO, algoParam.OrderSide,
        algoParam.TotalOrderQuantity, algoParam.ReduceOnly)
    {
    }

    /// <summary>
    /// The first arm that matches wins. Any parameter type without an arm throws
    /// NotSupportedException carrying its type name, so a new algorithm needs a line here.
    /// </summary>
    public static AlgoParametersViewModelBase Create(ExecutionAlgoParameters parameters) => parameters switch
    {
        SmartTWAPParams st => new SmartTWAPParametersViewModel(st),
        LimitChaseParams lim => new LimitChaseParametersViewModel(lim),
        AdaptiveChaseParams ach => new AdaptiveChaseParametersViewModel(ach),
        TimeSliceParams ts => new TimeSliceParametersViewModel(ts),
        SwarmParams sw => new SwarmParametersViewModel(sw),
        ScaleParams sc => new ScaleParametersViewModel(sc),
        IcebergParams ice => new IcebergParametersViewModel(ice),
        POVParams pov => new POVParametersViewModel(pov),
        WickCatcherParams wc => new WickCatcherParametersViewModel(wc),
        _ => throw new NotSupportedException($"AlgoParametersViewModelBase.Create: {parameters.GetType().Name} is not supported")
    };
}
