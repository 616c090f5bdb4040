using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    /// <summary>
    /// One Kraken spot account over its signed REST paths, and the token its private stream
    /// subscribes with.
    /// </summary>
    public class KrakenSpotPrivateExchange : PrivateExchangeBase
    {
        public KrakenSpotPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        private KrakenSpotSyncContext Sync => (KrakenSpotSyncContext)Requestor.SyncContext;

        /// <summary>
        /// The key's counters: private calls decay at 0.33 a second up to 15, and order calls on the
        /// matching engine have their own limit of 60.
        /// </summary>
        public override async Task Init()
        {
            await Requestor.Init();
            Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.EndPointKey, Requestor.Key.UniqueId, Requestor.HttpRequestorId, Sync.Non_Matching_Engine_Topic, 1, 15, 3000, Sync.DefaultPercentageQueueLengthToNotify);
        }

        /// <summary>
        /// The open-orders stream's rate counter confirms the key's matching-engine limit.
        /// </summary>
        public Task CreateRateLimitModel(KrakenSpotSocketEvent subscription)
        {
            Requestor.SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.EndPointKey, Requestor.Key.UniqueId, Requestor.HttpRequestorId, Sync.Matching_Engine_Topic, 1, 60, 1000, Sync.DefaultPercentageQueueLengthToNotify);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The account's balance of each asset.
        /// </summary>
        public async Task<Dictionary<string, decimal>> GetBalances() => (await Query<Dictionary<string, decimal>>("/0/private/Balance")).Result;

        public async Task<KrakenSpotWebSocketToken> GetToken() => (await Query<KrakenSpotWebSocketToken>("/0/private/GetWebSocketsToken")).Result;

        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                await GetBalances();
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

        private async Task<KrakenSpotResponse<T>> Query<T>(string endPoint)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = MITEVEX.Models.EngineModels.HttpMethod.POST, PerformAuthentication = true };
            return (await Requestor.Query<KrakenSpotResponse<T>>(qp)).Result;
        }
    }
}
