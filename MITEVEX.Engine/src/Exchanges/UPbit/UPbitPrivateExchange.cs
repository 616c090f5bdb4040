/*
 * Works with one UPbit account's authenticated REST paths. Init readies the requestor, GetAccounts
 * reads the account's currencies, and key validation is simply a successful accounts call.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    /// <summary>
    /// One UPbit account over its JWT-signed REST paths.
    /// </summary>
    public class UPbitPrivateExchange : PrivateExchangeBase
    {
        public UPbitPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            await Requestor.Init();
        }

        public async Task<List<UPbitAccount>> GetAccounts()
        {
            var qp = new QueryParameters { EndPoint = "/v1/accounts", Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
            // Returns the reply's Result unchanged; any failure surfaces as whatever the requestor
            // throws.
            return (await Requestor.Query<List<UPbitAccount>>(qp)).Result;
        }

        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                await GetAccounts();
                // The name comes from the stored key, not from the reply, which is only checked
                // for success.
                return new SWApiKeyValidationResultInfo { Valid = true, Name = Requestor.Key.AccountName };
            }
            catch (ExchangeException ex)
            {
                // Only an ExchangeException becomes an invalid result; any other exception leaves
                // this method. The venue's message is used when present, and otherwise the
                // exception's message.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
        }
    }
}
