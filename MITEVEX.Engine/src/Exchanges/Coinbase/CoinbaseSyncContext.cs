/*
 * Passes the exchange, logger and rate-limit monitor to the SyncContext base and changes only how
 * each query maps to rate-limit topics.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    /// <summary>
    /// Coinbase's rate-limit context: every request counts once against one shared topic.
    /// </summary>
    public class CoinbaseSyncContext : SyncContext
    {
        public CoinbaseSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            SharedRateLimitTopic = "coinbase-shared";
        }

        /// <summary>
        /// The query is never inspected, so ten queries to any mix of endpoints add a weight of
        /// ten.
        /// </summary>
        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
            => Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = SharedRateLimitTopic, Shared = true, Weight = 1 } });
    }
}
