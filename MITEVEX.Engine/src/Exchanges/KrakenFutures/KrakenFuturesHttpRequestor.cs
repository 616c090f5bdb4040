/*
 * HTTP requestor for this futures exchange, built on HttpRequestorBase. Its constructor passes the
 * API key, sync context, REST logger and service package to the base unchanged. It overrides the
 * base's send hook and both hooks for building an exchange error, one for 2xx and one for non-2xx
 * responses.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    /// <summary>
    /// Every override throws NotImplementedException, so any request through this requestor fails.
    /// </summary>
    public class KrakenFuturesHttpRequestor : HttpRequestorBase
    {

        /// <summary>
        /// Passes the sync context for rate limiting.
        /// </summary>
        public KrakenFuturesHttpRequestor(ApiKey key, SyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage) 
            : base(key, syncContext, restLogger, exchangeServicePackage) { }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            throw new NotImplementedException();
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Request takes the QueryParameters and returns the raw HttpResponseMessage, while both
        /// error hooks take a QueryResponseBase together with those same parameters.
        /// </summary>
        protected override Task<System.Net.Http.HttpResponseMessage> Request(QueryParameters qp)
        {
            throw new NotImplementedException();
        }
    }
}
