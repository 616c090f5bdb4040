/*
 * Sets up Bybit's rate-limit bookkeeping. Each REST request is charged weight 1 against a topic of
 * its own and weight 1 against the shared "bybit-shared" topic. The request's own topic is its
 * endpoint path, with the query's category appended after a pipe when one is present. The context
 * also exposes named endpoint sets and a per-endpoint number map for other code to read.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public class BybitSyncContext : SyncContext
    {
        public HashSet<string> OneMinuteEndpoints { get; }
        public HashSet<string> NotifyAt100Endpoints { get; }
        public HashSet<string> OrderPlacementEndpoints { get; }
        public Dictionary<string, int> StaticEndpoints { get; }

        public string RequestorId { get; set; }

        public BybitSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor)
            : base(exchangeName, logger, rateLimitMonitor)
        {
            // The shared topic name is set before any request is weighed, because every weighing
            // adds a charge against it.
            ShouldConsumeRateLimitsAndWait = true;
            SharedRateLimitTopic = "bybit-shared";
            RequestorId = "bybit-requestor";

            OneMinuteEndpoints =
            [
                "/v5/asset/transfer/query-asset-info",
                "/v5/asset/transfer/query-transfer-coin-list",
                "/v5/asset/transfer/query-inter-transfer-list",
                "/v5/asset/transfer/query-sub-member-list",
                "/v5/asset/deposit/query-record",
                "/v5/asset/deposit/query-sub-member-record",
                "/v5/asset/deposit/query-address",
                "/v5/asset/deposit/query-sub-member-address",
                "/v5/asset/withdraw/query-record",
                "/v5/asset/exchange/order-record",
                "/v5/asset/transfer/inter-transfer",
                "/v5/asset/transfer/save-transfer-sub-member",
                "/v5/asset/withdraw/create",
                "/v5/asset/withdraw/cancel",
            ];

            NotifyAt100Endpoints =
            [
                "/v5/asset/transfer/query-universal-transfer-list",
                "/v5/asset/transfer/query-account-coins-balance",
                "/v5/asset/coin/query-info",
            ];

            // These entries use the same "endpoint|category" form that
            // GetRateLimitTopicsAndWeights builds, so they can be compared directly with its
            // topics.
            OrderPlacementEndpoints =
            [
                "/v5/order/create|spot",
                "/v5/order/create|linear",
                "/v5/order/create|inverse",
                "/v5/order/cancel|spot",
                "/v5/order/cancel|linear",
                "/v5/order/cancel|inverse",
            ];

            StaticEndpoints = new Dictionary<string, int>()
            {
                { "/v5/account/info", 50 },
            };
        }

        protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            // For example, EndPoint "/v5/order/create" with category "linear" gives
            // "/v5/order/create|linear". Without a category it stays "/v5/order/create", so each
            // category of one endpoint is counted separately.
            string topic = qp.EndPoint;

            Dictionary<string, string> queryParameters = qp.Parameters.ToStringStringDictionary();
            if (queryParameters.TryGetValue(
                "category",
                out string? category
            ))
            {
                topic += "|" + category;
            }

            // Both entries have weight 1, so any single request adds one to its own topic and one
            // to the shared topic, whatever the endpoint.
            return Task.FromResult(
                new List<RateLimitTopicAndWeight>()
                {
                    new RateLimitTopicAndWeight()
                    {
                        Topic = topic,
                        Shared = false,
                        Weight = 1,
                    },
                    new RateLimitTopicAndWeight()
                    {
                        Topic = SharedRateLimitTopic,
                        Shared = true,
                        Weight = 1
                    }
                }
            );
        }
    }
}
