/*
 * Holds one account's signed REST calls. Init reads the account configuration and stores its user
 * id on the API key, so Init must run before any private call whose rate limit is counted per
 * user. GetAccountConfig and GetBalances each send an authenticated GET and take the first item of
 * the reply's data, throwing when that list is empty. ValidateApiKey reuses GetAccountConfig and
 * turns an ExchangeException into an invalid result.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// One OKX account over its signed REST paths. The account's user id, read from its
    /// configuration, keys the per-user rate limits.
    /// </summary>
    public class OKXPrivateExchange : PrivateExchangeBase
    {
        public OKXPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            await Requestor.Init();
            // Requestor.Init runs first so that the signed configuration request can be made.
            Requestor.Key.UserID = (await GetAccountConfig()).UserId;
        }

        public async Task<OKX_Account_Config> GetAccountConfig()
        {
            var qp = new QueryParameters { EndPoint = "/api/v5/account/config", Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
            // An empty data list throws instead of returning null.
            return (await Requestor.Query<OKX_QueryResponse_Base<OKX_Account_Config>>(qp)).Result.Data.FirstOrDefault()
                ?? throw new Exception("OKX returned no account configuration.");
        }

        /// <summary>
        /// The trading account's equity and its balance of each currency.
        /// </summary>
        public async Task<OKX_Account_Information> GetBalances()
        {
            var qp = new QueryParameters { EndPoint = "/api/v5/account/balance", Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
            return (await Requestor.Query<OKX_QueryResponse_Base<OKX_Account_Information>>(qp)).Result.Data.FirstOrDefault()
                ?? throw new Exception("OKX returned no account balance.");
        }

        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                var config = await GetAccountConfig();
                return new SWApiKeyValidationResultInfo
                {
                    Valid = true,
                    Name = string.IsNullOrEmpty(config.Label) ? Requestor.Key.AccountName : config.Label,
                    UserID = config.UserId,
                    Permissions = config.Permissions,
                };
            }
            catch (ExchangeException ex)
            {
                // Only ExchangeException becomes an invalid result; any other exception passes to
                // the caller.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
        }
    }
}
