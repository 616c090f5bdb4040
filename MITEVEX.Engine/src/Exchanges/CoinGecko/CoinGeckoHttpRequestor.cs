/*
 * Sends CoinGecko REST queries over the base requestor's HttpClient. Request puts each query
 * parameter into the URL, adds an API key parameter from settings, and sends the request. The
 * error hooks add little to the base class: a failed response body that contains "error" is also
 * stored as the error JSON.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Query;
using MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Response;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Utilities;

namespace MITEVEX.Engine.Exchanges.CoinGecko
{
    public class CoinGeckoHttpRequestor : HttpRequestorBase
    {
        public CoinGeckoHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage, createDefaultHttpClient: true)
        {            
            // Test and live addresses are identical, so both environments use the same paid
            // endpoint.
            URL_TEST = "https://pro-api.coingecko.com/api/v3";
            URL_LIVE = "https://pro-api.coingecko.com/api/v3";
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            var url = new Uri(BASE_URL + qp.EndPoint);
            foreach (var kvp in qp.Parameters)
            {
                // Each value is converted with ToString, so values are formatted however their own
                // type renders them.
                url = url.AddParameter(kvp.Key, kvp.Value.ToString());
            }

            // The API key travels as a query string parameter and is appended after the query's
            // own parameters.
            url = url.AddParameter("x_cg_pro_api_key", ComSettings.Data.CoinGeckoId);

            using var request = new HttpRequestMessage()
            {
                Method = WebRequestHelpers.ConvertToHttpMethod(qp.Method),
                RequestUri = url
            };

            // ResponseHeadersRead makes the call return once the headers arrive, leaving the body
            // to be read by the caller. The request message is disposed on return, but the
            // response is not.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        protected override void HandleWebException(Exception e, QueryParameters qp, QueryResponseBase qrb, [System.Runtime.CompilerServices.CallerMemberName] string callingMemberName = "")
        {
            base.HandleWebException(e, qp, qrb, callingMemberName);
            // The check only runs after the base handler has filled in the error response string.
            // A null string skips it.
            if (qrb.ExchangeError.ExchangeErrorResponseString?.Contains("error") == true)
            {
                qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
            }
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // nothing required for CoinGecko at present
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // nothing required for CoinGecko at present
        }
    }
}
