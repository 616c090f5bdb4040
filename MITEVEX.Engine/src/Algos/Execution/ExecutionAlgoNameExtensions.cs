/*
 * Maps each execution algo name to the order creation source that tags the orders it places, and
 * lets a place-order request be tagged straight from an algo name. Any name without its own case
 * falls to the algo manager source.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Execution;

public static class ExecutionAlgoNameExtensions
{
    /// <summary>
    /// The order creation source that marks an order as placed by the algo of this name.
    /// </summary>
    public static OrderCreationSource ToOrderCreationSource(this ExecutionAlgoName algoName) => algoName switch
    {
        ExecutionAlgoName.Iceberg => OrderCreationSource.IcebergAlgo,
        ExecutionAlgoName.LimitChase => OrderCreationSource.LimitChaseAlgo,
        ExecutionAlgoName.POV => OrderCreationSource.POVAlgo,
        ExecutionAlgoName.Scale => OrderCreationSource.ScaleAlgo,
        ExecutionAlgoName.SmartTWAP => OrderCreationSource.SmartTWAPAlgo,
        ExecutionAlgoName.Swarm => OrderCreationSource.SwarmAlgo,
        ExecutionAlgoName.TimeSlice => OrderCreationSource.TimeSliceAlgo,
        ExecutionAlgoName.AdaptiveChase => OrderCreationSource.AdaptiveChaseAlgo,
        ExecutionAlgoName.WickCatcher => OrderCreationSource.WickCatcherAlgo,
        ExecutionAlgoName.TheBusyBastard => OrderCreationSource.BusyBastardAlgo,
        _ => OrderCreationSource.AlgoManager
    };

    /// <summary>
    /// Resolves the source with ToOrderCreationSource and passes it to the order's own
    /// AddOrderCreationSource overload, so the switch above stays the single place where the
    /// mapping is defined.
    /// </summary>
    public static void AddOrderCreationSource(this SWPlaceOrder order, ExecutionAlgoName algoName) => order.AddOrderCreationSource(algoName.ToOrderCreationSource());
}
