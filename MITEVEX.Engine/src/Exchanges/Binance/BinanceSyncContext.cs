using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// Binance's rate-limit context: public calls share the request weight of the address, signed
/// calls count per key.
/// </summary>
public class BinanceSyncContext : SyncContext
{
    public const string PrivateTopic = "binance-private";

    public BinanceSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
    {
        SharedRateLimitTopic = "binance-weight";
    }

    protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        => Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = qp.PerformAuthentication ? PrivateTopic : SharedRateLimitTopic, Shared = !qp.PerformAuthentication, Weight = 1 } });
}
