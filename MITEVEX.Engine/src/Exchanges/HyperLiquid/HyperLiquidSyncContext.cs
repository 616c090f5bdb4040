/*
 * Configures rate limiting for HyperLiquid requests: the constructor makes the base SyncContext
 * consume limits and wait under one shared topic, and only the query's shared topic weights are
 * reported back.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.HyperLiquid
{
    public class HyperLiquidSyncContext : SyncContext
    {

        public HyperLiquidSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            ShouldConsumeRateLimitsAndWait = true;
            SharedRateLimitTopic = "HyperLiquid-PublicTopic";
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            // Entries not flagged Shared are dropped, so a query with no shared entries reports an
            // empty list.
            return Task.FromResult(qp.RateLimitTopicsAndWeight.Where(taw => taw.Shared == true).ToList());
        }
    }
}
