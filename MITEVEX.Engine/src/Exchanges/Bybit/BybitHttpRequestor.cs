/*
 * Signs and sends Bybit REST calls and keeps the shared sync context's rate-limit models in step
 * with what the exchange reports. Init picks the rate-limit setup. A private requestor registers
 * its user and creates one token bucket per known order-placement and static endpoint. A public
 * requestor joins a single shared bucket. Request validates the call, sorts the parameters, and
 * signs either the JSON body (POST) or the query string (GET). It then waits on the sync context
 * and sends. Responses feed their limit headers back as per-topic models and availability counts,
 * and a non-zero retCode in a 2xx body becomes an exchange error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using MITEVEX.Engine.Logging;
using MITEVEX.WebService.Models;
using System.Text;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Utilities;
using System.Linq;
using MITEVEX.Core.Utilities;
using Microsoft.Extensions.Logging.Abstractions;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Time;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public class BybitHttpRequestor : HttpRequestorBase
    {
        /// <summary>
        /// Set once in the constructor and read in Init to choose between the per-user and the
        /// shared rate-limit setup.
        /// </summary>
        private bool _isPrivate;
        private const string _apiKeyHeader = "X-BAPI-API-KEY";

        /// <summary>
        /// Casts on every access, so a SyncContext that is not a BybitSyncContext throws
        /// InvalidCastException here.
        /// </summary>
        protected BybitSyncContext _bybitSync => (BybitSyncContext)SyncContext;

        /// <summary>
        /// Sent as recv_window in every signed POST body and as the recv-window header on every
        /// signed request.
        /// </summary>
        protected int _recvWindow = 20000;
        public BybitHttpRequestor(
            ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, bool isPrivate,
            IEngineExchangeServicePackage exchangeServicePackage
            ) : base(key, syncContext, restLogger, exchangeServicePackage)
        {
            PrivateHeadersToRedactFromLogs = new HashSet<string>
            {
                _apiKeyHeader
            };
            URL_TEST = "https://api-testnet.bybit.com";
            URL_LIVE = "https://api.bybit.com";
            // A configured base address (a stand-in exchange) replaces both hosts, and wins over
            // the address set for every exchange.
            string baseAddress = exchangeServicePackage.EngineSettingsService.GetEngineSettingsClone().BybitRestBaseAddress;
            if (!string.IsNullOrEmpty(baseAddress))
            {
                URL_TEST = URL_LIVE = baseAddress.TrimEnd('/');
                _configuredBaseAddress = null;
            }
            // With Expect: 100-continue off, POST bodies go out with the headers instead of
            // waiting for a Continue reply.
            _httpClient.DefaultRequestHeaders.ExpectContinue = false;
            _isPrivate = isPrivate;
        }
        public async override Task Init()
        {
            await base.Init();
            if (_isPrivate)
            {
                // The key's user is registered before any per-endpoint topic is created below.
                SyncContext.RegisterRateLimitUserId(Key.UniqueId, Key.UserID.ToString());
                await SetupInitialRateLimitTopics();
            }
            else
            {
                SetupSharedRateLimitTopic();
            }
        }
        protected async override Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            if (qp.PerformAuthentication)
            {
                // Authenticated calls need both a key id and a secret; without them, the call
                // fails before any message is built.
                if (Key.Id == "" || Key.Secret == "")
                {
                    throw new Exception("API key required for private calls");
                }
            }

            // Only GET and POST are supported; any other method throws before a request is
            // created.
            if (qp.Method != MITEVEX.Models.EngineModels.HttpMethod.POST && qp.Method != MITEVEX.Models.EngineModels.HttpMethod.GET)
            {
                throw new NotImplementedException("Unknown HttpMethod in " + this.GetType().Name);
            }

            // Parameters are sorted before the message is built, so a GET signs the query string
            // exactly as it appears on the request URI.
            SortParameters(qp);

            var request = CreateStandardRequestMessage(qp);

            try
            {
                if (qp.Method == MITEVEX.Models.EngineModels.HttpMethod.POST)
                {
                    // The POST payload gains api_key, recv_window and timestamp. One serialized
                    // string is both signed and sent as the body, so the signature matches the
                    // bytes on the wire.
                    var requestPayload = CreatePostRequestPayload(qp);
                    string requestContentString = SWSerializer.Serialize(requestPayload);
                    request.Content = new StringContent(requestContentString, Encoding.UTF8, "application/json");
                    if (qp.PerformAuthentication)
                    {
                        // The timestamp and recv window are read back from the payload, so the
                        // headers carry the same values that were signed inside the body.
                        AddAuthenticationHeaders(qp, requestContentString, requestPayload["timestamp"], requestPayload["recv_window"]);
                    }
                }
                else if (qp.Method == MITEVEX.Models.EngineModels.HttpMethod.GET && qp.PerformAuthentication)
                {
                    string query = request.RequestUri.Query.TrimStart('?');
                    // A GET has no body, so a fresh server-time estimate and the field's recv
                    // window are signed with the query string.
                    string timestamp = GetServerUtcMillisecondsEstimate().ToString();
                    AddAuthenticationHeaders(qp, query, timestamp, _recvWindow.ToString());
                }

                // Authentication headers have to be in qp.Headers before this step copies headers
                // onto the request.
                AddHeadersToRequestIfPresent(request, qp);

                WaitForSynchronizedSendOperationsIfNecessary(qp);

                // ResponseHeadersRead returns as soon as the headers arrive, leaving the body to
                // be read by the caller.
                return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            finally
            {
                // The request message and its content are disposed whether sending succeeds or
                // throws; the response is returned on its own.
                request?.Dispose();
            }
        }
        /// <summary>
        /// The signed text is timestamp, key id, recv window and content joined with no separators.
        /// For a GET with query category=spot, that is the timestamp, then the id, then 20000, then
        /// category=spot. The HMAC-SHA256 of this text under the secret is sent as lowercase hex.
        /// </summary>
        private void AddAuthenticationHeaders(QueryParameters qp, string messageContent, string timestamp, string recvWindow)
        {
            var messageToSign = new StringBuilder();
            messageToSign.Append(timestamp);
            messageToSign.Append(Key.Id);
            messageToSign.Append(recvWindow);
            messageToSign.Append(messageContent);

            string getMessageToSign = messageToSign.ToString();

            string signature = ComputeHMACSHA256Signature(getMessageToSign,
                Key.Secret, SignatureFormat.HexLowercase);

            // AddOrOverride means signing the same qp again replaces the four headers, with the
            // newest values taking effect.
            qp.Headers.AddOrOverride(_apiKeyHeader, Key.Id);
            qp.Headers.AddOrOverride("X-BAPI-RECV-WINDOW", recvWindow);
            qp.Headers.AddOrOverride("X-BAPI-SIGN", signature);
            qp.Headers.AddOrOverride("X-BAPI-TIMESTAMP", timestamp);
        }
        protected Dictionary<string, string> CreatePostRequestPayload(QueryParameters qp)
        {
            var payload = qp.Parameters.ToStringStringDictionary();
            var timestamp = GetServerUtcMillisecondsEstimate().ToString();
            payload.Add("api_key", Key.Id);
            payload.Add("recv_window", _recvWindow.ToString());
            payload.Add("timestamp", timestamp);

            // has to be ordered, no idea why when GET requests aren't
            //  I assume it's for the signature calculation on their end
            var orderedPayload = payload.OrderBy(x => x.Key)
                                        .ToDictionary(y => y.Key,
                                                      z => z.Value);
            return orderedPayload;
        }
        protected override void ModelRateLimitsExceededStatusCode(QueryParameters qp)
        {
            // Any rate-limit status code marks the whole IP as banned for 30 minutes from now,
            // whichever endpoint or key caused it.
            SyncContext.IPBanned(SWDateTime.UTCNow.AddMinutes(30));
        }
        private void SetupSharedRateLimitTopic()
        {
            // doing only one bucket of 600 requests for the 5 seconds
            _bybitSync.CreateEndOfPeriodTokenBucketRateLimitModel(
                                RateLimitScope.Single, "", HttpRequestorId, _bybitSync.SharedRateLimitTopic,
                                600, TimeSpan.FromSeconds(5), _bybitSync.DefaultPercentageQueueLengthToNotify);
        }
        private async Task SetupInitialRateLimitTopics()
        {
            // get all order placement related labels (PostOrder, PostBatchOrder, PostCancel...)
            foreach (var endpoint in _bybitSync.OrderPlacementEndpoints)
            {
                // Spot endpoints get 20 tokens and all others 10. With one token added every 1200
                // / tokens ms, the interval is 60 ms for spot and 120 ms otherwise.
                int tokensPerInterval = endpoint.Contains("spot") ? 20 : 10;
                SyncContext.CreateTokenBucketRateLimitModel(
                    RateLimitScope.EndPointKey, Key.UniqueId, HttpRequestorId, endpoint,
                    1, tokensPerInterval, 1200 / tokensPerInterval, _bybitSync.DefaultPercentageQueueLengthToNotify);

                // The same limit and interval are registered as a private topic alongside the
                // model created just above.
                var tokenBucketTopic = new TokenBucketPrivateTopic()
                {
                    Topic = endpoint,
                    HttpRequestorId = this.HttpRequestorId,
                    Limit = tokensPerInterval,
                    TimeIntervalInMilliseconds = 1200 / tokensPerInterval,
                    TokensPerInterval = 1
                };
                await SyncContext.RegisterPrivateTokenBucketRateLimitTopic(tokenBucketTopic);
            }

            // get remaining labels we know about
            foreach (var endpointKV in _bybitSync.StaticEndpoints)
            {
                var endpoint = endpointKV.Key;
                var rateLimit = endpointKV.Value;
                // Static endpoints use their configured rate the same way. Integer division
                // truncates the interval: a rate of 50 gives 24 ms.
                SyncContext.CreateTokenBucketRateLimitModel(
                    RateLimitScope.EndPointKey, Key.UniqueId, HttpRequestorId, endpoint,
                    1, rateLimit, 1200 / rateLimit, _bybitSync.DefaultPercentageQueueLengthToNotify);
                var tokenBucketTopic = new TokenBucketPrivateTopic()
                {
                    Topic = endpoint,
                    HttpRequestorId = this.HttpRequestorId,
                    Limit = rateLimit,
                    TimeIntervalInMilliseconds = 1200 / rateLimit,
                    TokensPerInterval = 1
                };
                await SyncContext.RegisterPrivateTokenBucketRateLimitTopic(tokenBucketTopic);
            }
        }
        protected async override Task ParseRateLimitsAndSetOnSyncContext(Dictionary<string, string> headers, Dictionary<string, string> paramDict, QueryParameters queryParams)
        {
            // Public responses carry no per-key limits, so only authenticated calls update the
            // models.
            if (!queryParams.PerformAuthentication)
            {
                return;
            }
            var topic = queryParams.EndPoint;
            List<RateLimitLimit> rateLimitLimits = new List<RateLimitLimit>();
            if (headers.TryGetValue("X-Bapi-Limit", out var limitStatus))
            {
                if (paramDict.TryGetValue("category", out string category))
                {
                    // When the call had a category, the topic becomes endpoint|category, so each
                    // category is tracked separately. Without the limit header, no category is
                    // appended, and the available count below goes to the bare endpoint topic.
                    topic += "|" + category;
                }

                // A limit header that is not an integer is ignored, and no model is created from
                // it.
                if (int.TryParse(limitStatus, out int limit))
                {
                    RateLimitLimit rateLimitLimit = new RateLimitLimit(Key.UniqueId, this.HttpRequestorId, topic, limit);
                    rateLimitLimits.Add(rateLimitLimit);

                    // Endpoints in NotifyAt100Endpoints notify only at a full queue (1); all
                    // others use the default percentage.
                    decimal percentageQueueLengthToNotify = _bybitSync.NotifyAt100Endpoints.Contains(queryParams.EndPoint) ?
                        decimal.One : _bybitSync.DefaultPercentageQueueLengthToNotify;

                    // One-minute endpoints get an end-of-period bucket of limit tokens per minute.
                    // Other endpoints refill one token every 1200 / limit ms; for example, a limit
                    // of 10 gives 120 ms.
                    if (_bybitSync.OneMinuteEndpoints.Contains(queryParams.EndPoint))
                    {
                        var timeSpan = TimeSpan.FromMinutes(1);
                        SyncContext.CreateEndOfPeriodTokenBucketRateLimitModel(
                        RateLimitScope.EndPointKey, Key.UniqueId, this.HttpRequestorId, topic,
                        limit, timeSpan, percentageQueueLengthToNotify);

                        var tokenBucketTopic = new EndOfPeriodTokenBucketPrivateTopic()
                        {
                            Topic = topic,
                            HttpRequestorId = this.HttpRequestorId,
                            Limit = limit,
                            TimeSpan = timeSpan
                        };
                        await SyncContext.RegisterPrivateEndOfPeriodTokenBucketRateLimitTopic(tokenBucketTopic);
                    }
                    else
                    {
                        SyncContext.CreateTokenBucketRateLimitModel(
                        RateLimitScope.EndPointKey, Key.UniqueId, this.HttpRequestorId, topic,
                        1, limit, 1200 / limit, percentageQueueLengthToNotify);

                        var tokenBucketTopic = new TokenBucketPrivateTopic()
                        {
                            Topic = topic,
                            HttpRequestorId = this.HttpRequestorId,
                            Limit = limit,
                            TimeIntervalInMilliseconds = 1200 / limit,
                            TokensPerInterval = 1
                        };
                        await SyncContext.RegisterPrivateTokenBucketRateLimitTopic(tokenBucketTopic);
                    }
                }
            }
            if (rateLimitLimits.Count > 0)
            {
                // static endpoints won't change
                var nonStaticLimits = rateLimitLimits.Where(l => !(_bybitSync.StaticEndpoints.ContainsKey(l.Topic)));
                await SyncContext.UpdateRateLimits(nonStaticLimits.ToList());
            }

            List<RateLimitAvailable> rateLimitAvailables = new List<RateLimitAvailable>();

            // update available is always done
            if (headers.TryGetValue("X-Bapi-Limit-Status", out var availableS) && int.TryParse(availableS, out var available))
            {
                var rateLimitAvailable = new RateLimitAvailable(Key.UniqueId, this.HttpRequestorId, topic, available);
                rateLimitAvailables.Add(rateLimitAvailable);
            }

            if (rateLimitAvailables.Count > 0)
            {
                await SyncContext.UpdateRateLimits(rateLimitAvailables);
            }
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qr, QueryParameters qp)
        {
            // The body is parsed generically just to read retCode. A missing or zero retCode
            // counts as success and leaves the response untouched.
            var parsedResult = DeserializeObject<Bybit_RestResponseJson<object>>(qr.ResultJson, qp);
            if (
                // response code
                parsedResult.RetCode != null
                && parsedResult.RetCode != 0)
            {
                PopulateExchangeErrorFromQueryParameters(qp, qr);
                qr.ExchangeError.ExchangeErrorJson = qr.ResultJson;
                qr.ExchangeError.SetExchangeErrorMessageAndCode(
                    ExchangeName.Bybit, parsedResult.RetMsg,
                    parsedResult.RetCode.Value.ToString(), _exchangeServicePackage.ExchangeErrorHelper);

                // The message is lower-cased first, so "too many visits" is matched in any letter
                // case and reported as a rate-limit breach for this key and requestor.
                if (qr.ExchangeError.ExchangeErrorMessage.ToLower().Contains("too many visits"))
                {
                    SyncContext.RateLimitsExceeded(Key.UniqueId, HttpRequestorId, qp);
                }
            }
        }
        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // For non-2xx responses, the raw response string is kept as the error JSON without
            // further parsing.
            qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
        }
    }
}
