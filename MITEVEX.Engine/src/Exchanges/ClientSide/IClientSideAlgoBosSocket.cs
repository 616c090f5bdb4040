/*
 * Algo socket contract: Connect, pair an algo GUID with its ExecutionAlgoFeedbackDTO pipeline, and
 * subscribe channels by that same GUID.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSideAlgoBosSocket
{
    Task Connect();

    void RegisterPipeline(string algoGuid, IClientSideAlgoPipeline<ExecutionAlgoFeedbackDTO> pipeline);
    Task SubscribeToChannel(SWSubscribeType subscribeType, string algoGuid, SWChannel channel);
}
