/*
 * A sync context for backtesting that takes the rate limit topics and weights straight from the
 * query parameters instead of working them out.
 */
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    public class BacktestingSyncContext : SyncContext
    {
        public BacktestingSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            return Task.FromResult(qp.RateLimitTopicsAndWeight);
        }

    }
}
