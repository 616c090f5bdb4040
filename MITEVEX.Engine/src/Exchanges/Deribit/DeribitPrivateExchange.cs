/*
 * Signs a Deribit account in and reads the account data used to check its key. Init starts the
 * requestor and then authenticates, storing the token package on the DeribitHttpRequestor. Private
 * queries marked PerformAuthentication need that package, so Authenticate has to run before them.
 * ValidateApiKey signs in afresh and reads the BTC account summary for the user's details;
 * exchange errors become an invalid result rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.Deribit
{
    /// <summary>
    /// One Deribit account. The key signs in with the client-signature grant (HMAC-SHA256 of the
    /// timestamp, a nonce and empty data, with the key's secret); private calls then carry the
    /// access token it is given.
    /// </summary>
    public class DeribitPrivateExchange : PrivateExchangeBase
    {
        public DeribitPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// Gives access to where the token package is kept; the cast throws if the requestor is of
        /// another type.
        /// </summary>
        private DeribitHttpRequestor DeribitRequestor => (DeribitHttpRequestor)Requestor;

        public override async Task Init()
        {
            // The requestor is started first because the sign-in request goes through it.
            await Requestor.Init();
            await Authenticate();
        }

        public async Task Authenticate()
        {
            long timestamp = TimeUtils.MillisecondsFromDateTimeUTC(DateTime.UtcNow);
            // Eight random bytes give a new 16-character hex nonce on each sign-in.
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            // The signed text is the timestamp, a newline, the nonce, a newline, and the empty
            // data, as "{timestamp}\n{nonce}\n". It is signed with the key's secret and sent as
            // lower-case hex.
            string signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Requestor.Key.Secret), Encoding.UTF8.GetBytes($"{timestamp}\n{nonce}\n"))).ToLowerInvariant();
            // The sign-in runs before any token exists, so it is not authenticated.
            var qp = new QueryParameters { EndPoint = "/public/auth", Method = HttpMethod.GET, PerformAuthentication = false };
            qp.Parameters.Add("grant_type", "client_signature");
            qp.Parameters.Add(DeribitHttpRequestor.ClientIdParameter, Requestor.Key.Id);
            qp.Parameters.Add("timestamp", timestamp);
            qp.Parameters.Add("nonce", nonce);
            // Sent empty so that it matches the empty last part of the signed text.
            qp.Parameters.Add("data", "");
            qp.Parameters.Add("signature", signature);
            DeribitRequestor.RestAuthenticationPackage = (await Requestor.Query<Deribit_QueryResponse<Deribit_AuthenticationPackage>>(qp)).Result.Result;
        }

        /// <summary>
        /// The account's summary in one currency, with its user details.
        /// </summary>
        public async Task<Deribit_AccountSummary> GetDeribitAccountSummary(string currency = "BTC")
        {
            // A private endpoint, so it needs the token stored by Authenticate.
            var qp = new QueryParameters { EndPoint = "/private/get_account_summary", Method = HttpMethod.GET, PerformAuthentication = true };
            qp.Parameters.Add("currency", currency);
            // Asks for the user fields that ValidateApiKey reports.
            qp.Parameters.Add("extended", "true");
            return (await Requestor.Query<Deribit_QueryResponse<Deribit_AccountSummary>>(qp)).Result.Result;
        }

        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                await Authenticate();
                // Reads the summary with the default BTC currency.
                var summary = await GetDeribitAccountSummary();
                return new SWApiKeyValidationResultInfo
                {
                    Valid = true,
                    Name = Requestor.Key.AccountName,
                    EmailAddress = summary.Email,
                    UserID = summary.Id,
                    Created = summary.CreationTimestamp is long created ? TimeUtils.DateTimeFromMilliseconds(created) : default,
                };
            }
            catch (ExchangeException ex)
            {
                // Only ExchangeException is turned into an invalid result, and other exceptions
                // propagate. The exchange's own message is preferred when there is one.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = ex.ExchangeError?.ExchangeErrorMessage ?? ex.Message };
            }
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            // Always throws.
            throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
        }
    }
}
