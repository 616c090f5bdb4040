using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// A sync context that charges requests to no rate limit: for the client side, where the
    /// server keeps the limits, and for exchanges without known limits.
    /// </summary>
    public class EmptySyncContext : SyncContext
    {
        public EmptySyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
        }

        /// <summary>
        /// Without a logger or monitor: nothing is charged, so nothing is logged or reported.
        /// </summary>
        public EmptySyncContext(ExchangeName exchangeName) : base(exchangeName, null!, null!)
        {
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            return Task.FromResult(new List<RateLimitTopicAndWeight>());
        }
    }
}
