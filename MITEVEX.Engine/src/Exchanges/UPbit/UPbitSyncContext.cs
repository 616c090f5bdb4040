/*
 * Tells the base SyncContext which rate-limit topic a UPbit REST call uses and whether that
 * topic's limit is shared. Each endpoint is looked up by exact path; any path under "/v1/candles/"
 * falls back to "candle". Each call is charged a weight of 1 on one topic. Calls whose endpoint or
 * topic cannot be mapped are logged once and get no rate-limit entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitSyncContext : SyncContext
    {
        private Dictionary<string, string> _endPointToTopicLookup = new Dictionary<string, string>();
        private Dictionary<string, bool> _topicToSharedLookup = new Dictionary<string, bool>();

        public UPbitSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
        {
            // Makes the base class consume the returned weights and wait when a limit is reached.
            ShouldConsumeRateLimitsAndWait = true;

            _endPointToTopicLookup.Add("/v1/trades/ticks", "crix-trades");
            _endPointToTopicLookup.Add("/v1/order", "default");
            _endPointToTopicLookup.Add("/v1/orders", "default");
            _endPointToTopicLookup.Add("/v1/accounts", "default");
            _endPointToTopicLookup.Add("/v1/ticker", "ticker");
            _endPointToTopicLookup.Add("/v1/ticker/all", "default");
            _endPointToTopicLookup.Add("/v1/orderbook/supported_levels", "orderbook");
            _endPointToTopicLookup.Add("/v1/orderbook", "orderbook");
            _endPointToTopicLookup.Add("/v1/market/all", "market");

            _topicToSharedLookup.Add("order", false);
            _topicToSharedLookup.Add("orders", false);
            _topicToSharedLookup.Add("default", false);
            _topicToSharedLookup.Add("crix-trades", true);
            _topicToSharedLookup.Add("orderbook", true);
            _topicToSharedLookup.Add("ticker", true);
            _topicToSharedLookup.Add("market", true);
            _topicToSharedLookup.Add("candle", true);
        }

        protected override async Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
        {
            // TryGetValue sets topic to null on a miss, so this initial value is never used and
            // the null check below catches unmapped endpoints.
            var topic = " ";
            bool sharedPool;

            if (!_endPointToTopicLookup.TryGetValue(qp.EndPoint, out topic))
            {
                // Candle paths vary by unit, so they are matched by prefix.
                // "/v1/candles/minutes/1" gives topic "candle" with shared true.
                if (qp.EndPoint.StartsWith("/v1/candles/", StringComparison.Ordinal))
                {
                    topic = "candle";
                }
            }

            // Returning an empty list lets the request run without consuming any limit, rather
            // than failing it.
            if (topic == null)
            {
                await Logger.LogErrorMessageOnce("No url mapping for end point " + qp.EndPoint + ". Please ask a developer to add this", "GetRateLimitTopicsAndWeights");
                return new List<RateLimitTopicAndWeight>();
            }

            if (!_topicToSharedLookup.TryGetValue(topic, out sharedPool))
            {
                await Logger.LogErrorMessageOnce("No shared mapping for topic " + topic + ". Please ask a developer to add this", "GetRateLimitTopicsAndWeights");
                return new List<RateLimitTopicAndWeight>();
            }

            //UpBit shares rate limit for websocket order submission with websocket order submission
            if (qp.EndPoint == "/v1/orders" && qp.Method == HttpMethod.POST)
            {
                topic = "order";
            }

            var list = new List<RateLimitTopicAndWeight>()
            {
                new RateLimitTopicAndWeight()
                {
                    Topic = topic,
                    Shared = sharedPool,
                    Weight = 1
                }
            };

            return list;
        }

        /// <summary>
        /// Checks only the shared-flag table, so "order" and "orders" count as known even though no
        /// endpoint maps to them by path.
        /// </summary>
        public bool KnownTopic(string topic)
        {
            return _topicToSharedLookup.ContainsKey(topic);
        }
    }
}
