using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    /// <summary>
    /// Bitget's rate-limit context: each endpoint is its own topic, limited per IP (public data),
    /// per user id, or per account; anything else falls on one shared topic.
    /// </summary>
    public class BitgetSyncContext : SyncContext
    {
        public Dictionary<string, BitgetRateLimitModel> IPRateLimitModels { get; } = new()
        {
            { "/api/v2/spot/public/symbols", new(20) },
            { "/api/v2/spot/market/tickers", new(20) },
            { "/api/v2/mix/market/contracts", new(20) },
            { "/api/v2/mix/market/tickers", new(20) },
        };

        public Dictionary<string, BitgetRateLimitModel> UIDRateLimitModels { get; } = new()
        {
            { "/api/v2/spot/account/assets", new(10) },
            { "/api/v2/spot/trade/place-order", new(10) },
            { "/api/v2/spot/trade/cancel-order", new(10) },
        };

        /// <summary>
        /// Endpoints Bitget allows once a second per account.
        /// </summary>
        public Dictionary<string, BitgetRateLimitModel> Private1PerSecRateLimitModels { get; } = new()
        {
            { "/api/v2/spot/account/info", new(1) },
        };

        /// <summary>
        /// Endpoints whose limit is high enough to count only per account.
        /// </summary>
        public Dictionary<string, BitgetRateLimitModel> PrivateIgnoreRateLimitModels { get; } = new();

        public BitgetSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            SharedRateLimitTopic = "bitget-shared";
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            bool known = IPRateLimitModels.ContainsKey(qp.EndPoint) || UIDRateLimitModels.ContainsKey(qp.EndPoint)
                || Private1PerSecRateLimitModels.ContainsKey(qp.EndPoint) || PrivateIgnoreRateLimitModels.ContainsKey(qp.EndPoint);
            return Task.FromResult(new List<RateLimitTopicAndWeight> { new() { Topic = known ? qp.EndPoint : SharedRateLimitTopic, Shared = !qp.PerformAuthentication, Weight = 1 } });
        }
    }
}
