using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Deribit
{
    /// <summary>
    /// Deribit's credit buckets: ticker requests have their own, every other request that does not
    /// reach the matching engine shares one.
    /// </summary>
    public class DeribitSyncContext : SyncContext
    {
        public string Ticker_Topic { get; } = "/public/ticker";
        public string Non_Matching_Engine_Topic { get; } = "non-matching-engine";

        public DeribitSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            ShouldConsumeRateLimitsAndWait = true;
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            string topic = qp.EndPoint == Ticker_Topic ? Ticker_Topic : Non_Matching_Engine_Topic;
            return Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = topic, Shared = true, Weight = 1 } });
        }
    }
}
