using System.Net.Http.Headers;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    /// <summary>
    /// Sends a query's parameters to the base address with the given key; reads no errors of its own.
    /// </summary>
    public class CustomBalanceHttpRequestor : HttpRequestorBase
    {
        public CustomBalanceHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage) :
            base(key, syncContext, restLogger, exchangeServicePackage, true)
        {
        }

        /// <summary>
        /// The query's parameters on the base address, with its headers.
        /// </summary>
        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            string query = string.Join("&", qp.Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value?.ToString() ?? "")));
            using var request = new HttpRequestMessage(WebRequestHelpers.ConvertToHttpMethod(qp.Method), BASE_URL + qp.EndPoint + (query.Length > 0 ? "?" + query : ""));
            AddHeadersToRequestIfPresent(request, qp);
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }
    }
}
