/*
 * Deribit REST transport built on HttpRequestorBase. The constructor chooses which query parameter
 * and header are redacted from logs, and sets the test and live base URLs. Request builds the
 * message itself so that, for authenticated calls, a Bearer token from RestAuthenticationPackage
 * is placed in the query headers before those headers are copied onto the request. For non-2xx
 * responses, the error body is parsed into Deribit's response shape. Its message and code are
 * stored on the response, and code "10028" is also reported to the sync context as a rate-limit
 * breach.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Models;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Deribit
{ 
    public class DeribitHttpRequestor : HttpRequestorBase
    {
        /// <summary>
        /// Must be set before any request with PerformAuthentication, because Request reads
        /// Access_Token from it with no null check.
        /// </summary>
        public Deribit_AuthenticationPackage RestAuthenticationPackage { get; set; }

        /// <summary>
        /// Internal so other Deribit classes can use the same parameter name. It is also the query
        /// parameter that gets redacted from logs.
        /// </summary>
        internal const string ClientIdParameter = "client_id";
        const string _authorizationHeaderParameter = "Authorization";

        public DeribitHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage, true)
        {
            PrivateParametersToRedactFromLogs = new HashSet<string>()
            {
                ClientIdParameter,
            };

            PrivateHeadersToRedactFromLogs = new HashSet<string>()
            {
                _authorizationHeaderParameter
            };

            // Base addresses for the test and live environments of the REST API.
            URL_TEST = "https://test.deribit.com/api/v2";
            URL_LIVE = "https://www.deribit.com/api/v2";
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            using var request = CreateStandardRequestMessage(qp, false); //Don't call base because we need another step below before the request is sent.

            // The token goes into qp.Headers, not onto the request directly. The call below copies
            // those headers onto the message, so this step has to come first or the token would
            // not be sent.
            if (qp.PerformAuthentication)
            {
                qp.Headers.AddOrOverride(_authorizationHeaderParameter, "Bearer " + RestAuthenticationPackage.Access_Token);
            }

            AddHeadersToRequestIfPresent(request, qp);

            // ResponseHeadersRead returns once the headers arrive, leaving the body to be read
            // later. The request message is disposed when this method exits.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        /// <summary>
        /// Empty, so a 2xx response is never examined here for error content.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        /// <summary>
        /// Any exception while parsing or recording the error is swallowed. The response's
        /// ExchangeError then keeps whatever had already been set before the failure.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            //An expection happened, therefore no result as the Http Status code was non-2XX. Below we are attempting to get the error information from the exchange and then use that information to throw a WebException with that information, rather than just the generic Http non-2xx message.
            try
            {
                qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;

                // An empty body leaves only the raw string copied above.
                if (!String.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorJson))
                {
                    var errorAsResponse = DeserializeObject<Deribit_QueryResponse<T>>(qrb.ExchangeError.ExchangeErrorJson, qp,nameof(BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode));
                    
                    var message = errorAsResponse.Error.Message;
                    
                    if (errorAsResponse.Error.Data != null)
                    {
                        // Extra error data is appended after a space, so "Invalid params" with
                        // data "x" becomes "Invalid params x".
                        message = message + " " + errorAsResponse.Error.Data.ToString();
                    }
                    qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.Deribit, message, errorAsResponse.Error.Code, _exchangeServicePackage.ExchangeErrorHelper);

                    // The code is compared as a string. The rate-limit report is keyed by the API
                    // key's UniqueId together with this requestor's id.
                    if (qrb.ExchangeError.ExchangeErrorCode == "10028")
                    {
                        SyncContext.RateLimitsExceeded(((ApiKeyDTO)Key).UniqueId, HttpRequestorId, qp);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
