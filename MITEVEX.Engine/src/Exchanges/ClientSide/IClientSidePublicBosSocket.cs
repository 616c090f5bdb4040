/*
 * Public market-data socket contract keyed by an integer bob ID rather than a string. A
 * ClientSideMarketDataProvider is registered and unregistered per ID, and stability changes are
 * raised through an event.
 */
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSidePublicBosSocket
{
    Task Connect();
    void RegisterPipeline(int bobId, ClientSideMarketDataProvider marketDataProvider);
    void UnregisterPipeline(int bobId, ClientSideMarketDataProvider marketDataProvider);
    /// <summary>
    /// symbolSW and timeIntervalMilliseconds are optional and default to null and 0.
    /// </summary>
    Task SubscribeToChannel(SWSubscribeType subscribeType, int bobId, SWChannel channel, string? symbolSW = null, int timeIntervalMilliseconds = 0);

    event EventHandler<BosSocketStabilityEventArgs> BosSocketStabilityReport;
}
