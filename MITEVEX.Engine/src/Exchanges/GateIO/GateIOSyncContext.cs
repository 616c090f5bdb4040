/*
 * Gives every request to this exchange a weight of 1 under one of two rate-limit topics. Signed
 * requests count against the private topic; unsigned ones count against the public topic, which is
 * marked shared.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.GateIO
{
    /// <summary>
    /// Gate's rate-limit context: public calls share one topic, private calls count per key.
    /// </summary>
    public class GateIOSyncContext : SyncContext
    {
        public const string PrivateTopic = "gateio-private";

        public GateIOSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            SharedRateLimitTopic = "gateio-public";
        }

        /// <summary>
        /// For example, a query with PerformAuthentication true yields a single entry: topic
        /// "gateio-private", Shared false, weight 1.
        /// </summary>
        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
            => Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = qp.PerformAuthentication ? PrivateTopic : SharedRateLimitTopic, Shared = !qp.PerformAuthentication, Weight = 1 } });
    }
}
