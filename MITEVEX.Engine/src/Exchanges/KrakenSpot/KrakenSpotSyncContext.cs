/*
 * Rate-limit context for spot REST calls that tags every request with exactly one topic of weight
 * 1. Unauthenticated requests share the public market-data topic. Authenticated requests go to the
 * matching-engine topic when their endpoint is one of the four order endpoints registered in the
 * constructor, and to the non-matching topic otherwise.
 */
using MITEVEX.Engine;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System.Collections.Generic;
namespace MITEVEX.Engine.Exchanges.KrakenSpot;

public class KrakenSpotSyncContext : SyncContext
{
    public string Non_Matching_Engine_Topic { get; } = "Non_Matching_Engine_Limit";
    public string Matching_Engine_Topic { get; } = "Matching_Engine_Limit";
    public List<string> MatchingEngineEndpoints { get; } = new List<string>();

    public KrakenSpotSyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor) : base(exchangeName, logger, rateLimitMonitor)
    {
        SharedRateLimitTopic = "Public_Market_Data_Limit";
        MatchingEngineEndpoints.Add("/0/private/AddOrder");
        MatchingEngineEndpoints.Add("/0/private/AddOrderBatch");
        MatchingEngineEndpoints.Add("/0/private/EditOrder");
        MatchingEngineEndpoints.Add("/0/private/CancelOrder");
        ShouldConsumeRateLimitsAndWait = true;
    }

    protected override Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp)
    {
        var topicsAndWeights = new List<RateLimitTopicAndWeight>();

        if (!qp.PerformAuthentication)
            topicsAndWeights.Add(new RateLimitTopicAndWeight() { Topic = this.SharedRateLimitTopic, Weight = 1, Shared = true });
        else
        {
            // This is an exact string match on the path. For example, an authenticated call to
            // /0/private/CancelOrder gets Matching_Engine_Limit with Shared false, while any other
            // private path, including one with extra characters appended, falls to
            // Non_Matching_Engine_Limit.
            if (MatchingEngineEndpoints.Contains(qp.EndPoint))
                topicsAndWeights.Add(new RateLimitTopicAndWeight() { Topic = Matching_Engine_Topic, Weight = 1, Shared = false });
            else
                topicsAndWeights.Add(new RateLimitTopicAndWeight() { Topic = Non_Matching_Engine_Topic, Weight = 1, Shared = false });
        }

        return Task.FromResult(topicsAndWeights);
    }
}
