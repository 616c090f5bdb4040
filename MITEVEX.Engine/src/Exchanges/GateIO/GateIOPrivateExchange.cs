/*
 * Connects one Gate account to the engine's private exchange base. Init readies the requestor and
 * then registers a token-bucket limit for the API key on GateIOSyncContext.PrivateTopic. A key is
 * judged valid when an authenticated read of the spot accounts succeeds. Historical trades are not
 * supported and throw.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.GateIO
{
    /// <summary>
    /// One Gate account over its signed v4 REST paths.
    /// </summary>
    public class GateIOPrivateExchange : PrivateExchangeBase
    {
        public GateIOPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            // The requestor is initialised before the rate-limit model is built from its key's
            // UniqueId and its HttpRequestorId.
            await Requestor.Init();
            Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.ApiKey, Requestor.Key.UniqueId, Requestor.HttpRequestorId, GateIOSyncContext.PrivateTopic, 1, 200, 10000, Requestor.SyncContext.DefaultPercentageQueueLengthToNotify);
        }

        public async Task<List<GateIO_Spot_Account>> GetSpotAccounts()
        {
            var qp = new QueryParameters { EndPoint = "/spot/accounts", Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
            return (await Requestor.Query<List<GateIO_Spot_Account>>(qp)).Result;
        }

        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                // Any successful authenticated read counts as a valid key. Only ExchangeException
                // becomes an invalid result, preferring the exchange's own error text; other
                // exceptions reach the caller.
                await GetSpotAccounts();
                return new SWApiKeyValidationResultInfo { Valid = true, Name = Requestor.Key.AccountName };
            }
            catch (ExchangeException ex)
            {
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
        }
    }
}
