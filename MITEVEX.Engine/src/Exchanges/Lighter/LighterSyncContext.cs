using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    /// <summary>
    /// Lighter's rate-limit context: every request counts once against one shared topic; the
    /// account's own limits come from its responses.
    /// </summary>
    public class LighterSyncContext : SyncContext
    {
        public LighterSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            SharedRateLimitTopic = "lighter-shared";
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
            => Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = SharedRateLimitTopic, Shared = true, Weight = 1 } });
    }
}
