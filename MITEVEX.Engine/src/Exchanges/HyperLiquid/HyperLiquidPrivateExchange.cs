using MITEVEX.Engine.Exchanges.ApiKeyHelpers;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.HyperLiquid
{
    /// <summary>
    /// One HyperLiquid wallet: the key's id is the wallet address. Its account is read over the
    /// info endpoint, and it may trade only once it has approved the builder fee.
    /// </summary>
    public class HyperLiquidPrivateExchange : PrivateExchangeBase
    {
        /// <summary>
        /// The builder whose fee a wallet must approve. Not known to this build, so no wallet has
        /// approved it and the check refuses.
        /// </summary>
        public const string BuilderAddress = "0x0000000000000000000000000000000000000000";

        public HyperLiquidPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override Task Init() => Requestor.Init();

        public Task<HyperLiquidClearinghouseState> GetClearinghouseState() => Info<HyperLiquidClearinghouseState>("clearinghouseState");

        /// <summary>
        /// The wallet's spot balance of each token.
        /// </summary>
        public Task<HyperLiquidSpotClearinghouseState> GetSpotBalances() => Info<HyperLiquidSpotClearinghouseState>("spotClearinghouseState");

        private Task<T> Info<T>(string type)
        {
            var qp = new QueryParameters { EndPoint = "/info", Method = HttpMethod.Post, PerformAuthentication = false };
            qp.Parameters.Add("type", type);
            qp.Parameters.Add("user", Requestor.Key.Id.ToLower());
            return Requestor.Query<T>(qp).ContinueWith(t => t.Result.Result);
        }

        /// <summary>
        /// The wallet must exist on the exchange and must have approved the builder fee.
        /// </summary>
        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                await GetClearinghouseState();
                if (await BranTheBuilder.HasSignedBuilderCodeInternal(Requestor.Key.Site, ExchangeName.Hyperliquid, Requestor.Key.Id) == false)
                {
                    return new SWApiKeyValidationResultInfo { Valid = false, Error = "This wallet has not approved the builder fee. Please approve it and try again." };
                }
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
