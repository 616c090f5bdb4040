/*
 * Bot socket contract: Connect, pair a bot GUID with its pipeline, and subscribe channels by that
 * same GUID.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSideBotBosSocket
{
    Task Connect();

    void RegisterPipeline(string botGuid, IClientSideBotPipeline pipeline);
    Task SubscribeToChannel(SWSubscribeType subscribeType, string botGuid, SWChannel channel);
}
