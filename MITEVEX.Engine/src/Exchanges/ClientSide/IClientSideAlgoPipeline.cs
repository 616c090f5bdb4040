/*
 * Receiver contract for one algo's stream, with a separate async handler for logs, info, order
 * placement feedback, order lists and typed feedback.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSideAlgoPipeline<T> where T : IExecutionAlgoFeedback
{
    internal Task HandleAlgoLogs(AlgoLogEntryDTO logs);
    internal Task HandleAlgoInfo(AlgoInfoDTO info);
    internal Task HandleAlgoOrderPlacementFeedback(AlgoOrderPlacementFeedback bopf);
    internal Task HandleAlgoOrders(AlgoOrders bo);
    /// <summary>
    /// T fixes the feedback type for each pipeline; the algo socket registers pipelines with T set
    /// to ExecutionAlgoFeedbackDTO.
    /// </summary>
    internal Task HandleAlgoFeedback(T af);
}
