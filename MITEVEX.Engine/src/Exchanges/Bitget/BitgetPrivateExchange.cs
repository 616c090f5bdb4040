/*
 * Reads one Bitget account through signed REST GETs sent over the shared requestor. Init must run
 * before the other calls: it initialises the requestor, then fetches the account info and stores
 * the user id on the requestor's key. Each balance and order read goes through the private Get
 * helper. Get builds an authenticated GET, adds any query pairs, and returns the list inside
 * Bitget's reply envelope. ValidateApiKey reuses the account-info call and turns an
 * ExchangeException into an invalid result rather than a throw.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    /// <summary>
    /// One Bitget account over its signed REST paths. The account's user id keys the per-user
    /// rate limits the requestor sets up.
    /// </summary>
    public class BitgetPrivateExchange : PrivateExchangeBase
    {
        public BitgetPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            // The requestor must be initialised before the signed account-info call below can be
            // sent.
            await Requestor.Init();
            // Sets UserID on the requestor's shared key, so every later request made with this key
            // carries the account's id.
            Requestor.Key.UserID = (await GetAccountInfo()).UserId;
        }

        public async Task<Bitget_Account_Info> GetAccountInfo()
        {
            var qp = new QueryParameters { EndPoint = "/api/v2/spot/account/info", Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
            // Unwraps twice, first the requestor's Result and then Bitget's envelope, returning
            // only the payload.
            return (await Requestor.Query<Bitget_Query_Response_Base<Bitget_Account_Info>>(qp)).Result.Data;
        }

        /// <summary>
        /// productType comes from the market data provider's USDT futures constant, so only the
        /// USDT-margined futures accounts are requested.
        /// </summary>
        public Task<List<Bitget_Futures_Account>> GetUSDTFuturesBalances() => Get<Bitget_Futures_Account>("/api/v2/mix/account/accounts", ("productType", BitgetMarketDataProvider.UsdtFutures));

        public Task<List<Bitget_Asset>> GetSpotBalances() => Get<Bitget_Asset>("/api/v2/spot/account/assets");

        /// <summary>
        /// The spot assets of each of the account's sub-accounts.
        /// </summary>
        public Task<List<Bitget_Sub_Account_Assets>> GetSpotSubBalances() => Get<Bitget_Sub_Account_Assets>("/api/v2/spot/account/subaccount-assets");

        /// <summary>
        /// The account's unfilled spot orders.
        /// </summary>
        public Task<List<Bitget_Order>> GetSpotOrders() => Get<Bitget_Order>("/api/v2/spot/trade/unfilled-orders");

        /// <summary>
        /// Builds a signed GET for the endpoint and adds each (key, value) pair to the query
        /// parameters in the order given; with no pairs, no parameters are added.
        /// </summary>
        private async Task<List<T>> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = MITEVEX.Models.EngineModels.HttpMethod.GET, PerformAuthentication = true };
            foreach (var (key, value) in parameters)
            {
                qp.Parameters.Add(key, value);
            }
            // The envelope's Data is read as List<T>, so every endpoint passed in must answer with
            // a JSON array.
            return (await Requestor.Query<Bitget_Query_Response_Base<List<T>>>(qp)).Result.Data;
        }

        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                // A rejected key shows up here as an ExchangeException. Any other exception type
                // is not caught and reaches the caller.
                var info = await GetAccountInfo();
                return new SWApiKeyValidationResultInfo
                {
                    Valid = true,
                    Name = Requestor.Key.AccountName,
                    UserID = info.UserId,
                    Permissions = info.Authorities == null ? null : string.Join(",", info.Authorities),
                };
            }
            catch (ExchangeException ex)
            {
                // Uses the exchange's own error text when ExchangeError and its message are
                // present, and falls back to the exception's message otherwise.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
        }
    }
}
