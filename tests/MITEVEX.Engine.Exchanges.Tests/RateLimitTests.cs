using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Exchanges.Deribit;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// A venue's sync context charging its requests to the rate limit models it holds.
/// </summary>
[Collection(SubWayCollection.Name)]
public class RateLimitTests(SubWayFixture fixture)
{
    /// <summary>
    /// A request that weighs all of a fresh limit is let through at once, and the limit shows it
    /// used up.
    /// </summary>
    [Fact]
    public async Task A_request_that_weighs_the_whole_limit_is_let_through()
    {
        var sync = new DeribitSyncContext(ExchangeName.Deribit, fixture.Get<ILogger>(), fixture.Get<RateLimitMonitor>());
        var key = new ApiKey { ExchangeName = ExchangeName.Deribit, Site = SubWayFixture.Site, AccountName = "Limits", UniqueId = Guid.NewGuid().ToString("N") };
        await sync.CreateBasicRateLimitModel(RateLimitScope.ApiKey, key.UniqueId, "rest", sync.Non_Matching_Engine_Topic, 1, sync.DefaultPercentageQueueLengthToNotify);

        await sync.WaitIfNecessaryAndConsumeRateLimits(key, "rest", new QueryParameters { EndPoint = "/private/get_positions" }).WaitAsync(TimeSpan.FromSeconds(5));

        var snapshot = await sync.GetRateLimitSnapshot(key.UniqueId, "rest", sync.Non_Matching_Engine_Topic);
        Assert.Equal((1, 0), (snapshot.Used, snapshot.Available));
        sync.Dispose();
    }
}
