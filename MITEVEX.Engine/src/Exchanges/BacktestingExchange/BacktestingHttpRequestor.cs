/*
 * Answers every HTTP query locally with 501 Not Implemented and a plain-text body naming the
 * method and endpoint, so any backtest code path that tries to reach an exchange fails visibly and
 * sends no traffic. It keeps the base requestor's plumbing. The error hooks only copy the response
 * string into the error message.
 */
using System.Net;
using System.Text;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    /// <summary>
    /// A backtest has no exchange to call: its market is the candles it was given, and its fills
    /// happen in the backtesting exchange itself. Every request is answered 501.
    /// </summary>
    public class BacktestingHttpRequestor : HttpRequestorBase
    {
        public const string BaseUrl = "backtesting://local";

        public BacktestingHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage, false)
        {
            // Live and test URLs are the same local address, so no real host is used whichever of
            // the two the base reads.
            URL_LIVE = BaseUrl;
            URL_TEST = BaseUrl;
            HttpRequestorId = $"Backtesting|{key.Site}";
        }

        protected override Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotImplemented)
            {
                Content = new StringContent($"A backtest has no exchange to answer {qp.Method} {qp.EndPoint}.", Encoding.UTF8, "text/plain"),
            });
        }

        /// <summary>
        /// Left empty because Request never returns a 2xx status, so there is never a successful
        /// body to inspect.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            if (qrb.ExchangeError != null)
            {
                // When an error exists, its raw response string is reused as its message, and
                // nothing else is parsed.
                qrb.ExchangeError.ExchangeErrorMessage = qrb.ExchangeError.ExchangeErrorResponseString;
            }
        }
    }
}
