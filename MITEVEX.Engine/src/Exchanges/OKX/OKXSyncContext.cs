using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One private endpoint's limit: so many requests per interval, counted per user or per user and instrument.
    /// </summary>
    public class OKXPrivateRateLimit(OKXRateLimitRule rule, int limitPerInterval, int intervalMilliseconds)
    {
        public OKXRateLimitRule Rule { get; } = rule;
        public int LimitPerInterval { get; } = limitPerInterval;
        public int IntervalMilliseconds { get; } = intervalMilliseconds;
    }

    /// <summary>
    /// OKX's rate-limit context: public calls share one topic per IP; each private endpoint is its
    /// own topic per user, and order endpoints per user and instrument.
    /// </summary>
    public class OKXSyncContext : SyncContext
    {
        public Dictionary<string, OKXPrivateRateLimit> PrivateRateLimitModels { get; } = new()
        {
            { "/api/v5/account/config", new(OKXRateLimitRule.UserID, 5, 2000) },
            { "/api/v5/account/balance", new(OKXRateLimitRule.UserID, 10, 2000) },
            { "/api/v5/account/positions", new(OKXRateLimitRule.UserID, 10, 2000) },
            { "/api/v5/trade/order", new(OKXRateLimitRule.UserID_InstrumentID, 60, 2000) },
            { "/api/v5/trade/amend-order", new(OKXRateLimitRule.UserID_InstrumentID, 60, 2000) },
            { "/api/v5/trade/cancel-order", new(OKXRateLimitRule.UserID_InstrumentID, 60, 2000) },
        };

        public OKXSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            SharedRateLimitTopic = "okx-public";
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            string topic = SharedRateLimitTopic;
            if (qp.PerformAuthentication && PrivateRateLimitModels.TryGetValue(qp.EndPoint, out var model))
            {
                topic = model.Rule == OKXRateLimitRule.UserID_InstrumentID
                    ? $"{qp.EndPoint}|{qp.Parameters.FirstOrDefault(p => p.Key == "instId").Value}"
                    : qp.EndPoint;
            }
            return Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = topic, Shared = !qp.PerformAuthentication, Weight = 1 } });
        }
    }
}
