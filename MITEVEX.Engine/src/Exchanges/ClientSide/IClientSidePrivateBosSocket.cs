/*
 * Private socket contract keyed by an API key unique ID: for each key, pipelines can be registered
 * and later unregistered, and channels subscribed.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSidePrivateBosSocket
{
    Task Connect();

    void RegisterPipeline(string apiKeyUniqueId, IClientSidePrivatePipeline pipeline);
    void UnregisterPipeline(string apiKeyUniqueId, IClientSidePrivatePipeline pipeline);

    Task SubscribeToChannel(SWSubscribeType subscribeType, string apiKeyUniqueId, SWChannel channel);
}
