/*
 * Sends REST queries to an address-balance web service, using the ApiKey Id as the address to look
 * up. The constructor rejects Testnet keys and marks the Authorization header for redaction in
 * logs. Request builds each URL as base + endpoint + "?addr=" + escaped Id. For authenticated
 * queries it adds a bearer token taken from the settings key, not from the ApiKey. Non-2xx replies
 * report their raw response body as the error message.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Trezor
{
    public class TrezorHttpRequestor : HttpRequestorBase
    {

        private const string _authorizationHeaderParameter = "Authorization";
        /// <summary>
        /// Read once, when the requestor is constructed, so later changes to the settings are not
        /// seen by this instance.
        /// </summary>
        private readonly string _blockonomics_Api = Settings.ComSettings.Data.Blockonomics_Key;

        public TrezorHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage) : base(key, syncContext, restLogger, exchangeServicePackage, true)
        {
            if (key.Site == WebService.Models.ExchangeSite.Testnet)
            {
                throw new Exception("Trezor accounts does not support a Test site");
            }
            PrivateHeadersToRedactFromLogs = new HashSet<string> { _authorizationHeaderParameter };

            URL_LIVE = "https://www.blockonomics.co/api";
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            // Escaping keeps characters such as '&' or '=' in the Id from breaking the query
            // string. The endpoint must carry no query of its own, because '?' is always appended
            // after it.
            var address = Uri.EscapeDataString(Key.Id); 

            using HttpRequestMessage request=new HttpRequestMessage()
            {
                Method = WebRequestHelpers.ConvertToHttpMethod(qp.Method),
                RequestUri = new Uri(BASE_URL + qp.EndPoint + "?" + "addr=" + address)
            };
            // The header is put into qp.Headers first because AddHeadersToRequestIfPresent copies
            // it from there. AddOrOverride replaces any Authorization value the caller had set.
            if (qp.PerformAuthentication)
                qp.Headers.AddOrOverride(_authorizationHeaderParameter, "Bearer " + _blockonomics_Api);
            AddHeadersToRequestIfPresent(request, qp);

            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            //we're happy to do it in the BuildExchangeErrorResponseForNon2xxStatusCode method
            //if you need to do updates of 2xx information, do it there
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // The raw body becomes the message, so callers see exactly what the service returned.
            qrb.ExchangeError.ExchangeErrorMessage = qrb.ExchangeError.ExchangeErrorResponseString;
        }
    }
}
