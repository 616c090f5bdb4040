/*
 * Wraps one Binance account's signed REST calls. Init readies the requestor and then sets up a
 * token bucket for this key under BinanceSyncContext.PrivateTopic, the topic that context gives to
 * authenticated calls. ValidateApiKey reads the key's restrictions through GetApiRestrictions and
 * turns them into a validation result.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.Binance;

/// <summary>
/// One Binance account over its signed REST calls.
/// </summary>
public class BinancePrivateExchange : PrivateExchangeBase
{
    public BinancePrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
        : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
    {
    }

    public override async Task Init()
    {
        await Requestor.Init();
        // Runs after Requestor.Init completes. The bucket is scoped to this key's UniqueId, so
        // signed calls are limited per key rather than against the shared public weight.
        Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.ApiKey, Requestor.Key.UniqueId, Requestor.HttpRequestorId, BinanceSyncContext.PrivateTopic, 1, 100, 10000, Requestor.SyncContext.DefaultPercentageQueueLengthToNotify);
    }

    public async Task<Binance_ApiRestrictions> GetApiRestrictions()
    {
        var qp = new QueryParameters { EndPoint = "/sapi/v1/account/apiRestrictions", Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
        // PerformAuthentication marks this as a signed call.
        return (await Requestor.Query<Binance_ApiRestrictions>(qp)).Result;
    }

    /// <summary>
    /// The key's restrictions: what it may do is passed on; a key that may not read is refused.
    /// </summary>
    public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
    {
        try
        {
            // Any ExchangeException thrown by this call lands in the catch below and gives an
            // invalid result. Other exceptions propagate to the caller.
            var restrictions = await GetApiRestrictions();
            // Only these six flags are reported, in this order. If reading and futures are the
            // only enabled flags, Permissions becomes "reading,futures".
            var permissions = new[]
            {
                ("reading", restrictions.EnableReading), ("spotAndMarginTrading", restrictions.EnableSpotAndMarginTrading), ("futures", restrictions.EnableFutures),
                ("margin", restrictions.EnableMargin), ("withdrawals", restrictions.EnableWithdrawals), ("internalTransfer", restrictions.EnableInternalTransfer),
            };
            return new SWApiKeyValidationResultInfo
            {
                Valid = restrictions.EnableReading,
                Error = restrictions.EnableReading ? null : "The key may not read the account.",
                Name = Requestor.Key.AccountName,
                Created = restrictions.CreateTime is long created ? TimeUtils.DateTimeFromMilliseconds(created) : default,
                Permissions = string.Join(",", permissions.Where(p => p.Item2).Select(p => p.Item1)),
            };
        }
        catch (ExchangeException ex)
        {
            // Uses the exchange's own error message when there is one. It falls back to the
            // exception's message when ExchangeError or its message is null.
            return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
        }
    }

    public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
    {
        throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
    }
}
