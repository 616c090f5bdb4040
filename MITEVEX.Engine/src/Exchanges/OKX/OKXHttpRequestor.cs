/*
 * Sends OKX REST requests, adding OKX-specific signing, demo-trading and rate-limit handling to
 * the shared requestor base. Init picks one rate-limit setup per instance: a shared-IP bucket for
 * public instances, or background per-user buckets for private ones. Each authenticated request
 * may also create a per-instrument bucket, then is signed into qp.Headers before those headers are
 * copied to the outgoing message. Error responses are turned into exchange errors, and rate-limit
 * codes or messages are reported to the sync context.
 */
using System.Net;
using System.Text;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKXHttpRequestor : HttpRequestorBase
    {
        private const string _accessKeyHeader = "OK-ACCESS-KEY";
        private const string _accessPassPhraseHeader = "OK-ACCESS-PASSPHRASE";

        protected OKXSyncContext _okxSyncContext => (OKXSyncContext)SyncContext;

        public bool IsPrivate { get; private set; }

        public OKXHttpRequestor(ApiKey key, IEngineSyncContext syncContext,
                                RestLogger restLogger, bool isPrivate, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage, true)
        {
            // Keeps the key id and passphrase out of logged request headers.
            PrivateHeadersToRedactFromLogs = new HashSet<string> { _accessKeyHeader, _accessPassPhraseHeader };

            URL_TEST = "https://www.okx.com";
            URL_LIVE = "https://www.okx.com";
            IsPrivate = isPrivate;
        }

        public override async Task Init()
        {
            await base.Init();

            // A private instance gets no shared public bucket here, and a public one gets no user
            // buckets.
            if (IsPrivate)
            {
                SetupPrivateNonTradingRateLimitModelsAndUserIdMapping();
            }
            else
            {
                SetupPublicRateLimitModel();
            }
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            using var request = CreateStandardRequestMessage(qp, false);

            // Test-site keys mark every request as OKX simulated trading.
            if (Key.Site == ExchangeSite.Test)
            {
                request.Headers.Add("x-simulated-trading", "1");
            }

            if (qp.PerformAuthentication)
            {
                await SetupPrivateRateLimitModelIfNecessary(qp);
                // The auth headers are written into qp.Headers, so this must run before
                // AddHeadersToRequestIfPresent reads qp.
                AddAuthenticationHeaders(qp);
            }

            AddHeadersToRequestIfPresent(request, qp);
            AddJsonToPostIfNecessary(request, qp);

            WaitForSynchronizedSendOperationsIfNecessary(qp);

            // ResponseHeadersRead lets SendAsync return once headers arrive, so the body is read
            // later by the caller.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        private void AddAuthenticationHeaders(QueryParameters qp)
        {
            // The same timestamp string is both signed and sent, so it is computed once. The
            // format is UTC with milliseconds and a Z suffix.
            string timestamp = SWDateTime.UTCNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

            var stringBuilder = new StringBuilder();
            stringBuilder.Append(timestamp);
            stringBuilder.Append(qp.Method);

            // The path plus query string forms part of the signed text, so parameters must already
            // be final here.
            string urlMethodAndParameters = CreateURLMethodAndParameters(qp.EndPoint, qp.Parameters);

            stringBuilder.Append(urlMethodAndParameters);

            // The request body is appended only for POST, so GET requests sign timestamp + method
            // + path alone.
            if (qp.JsonToPost != null && qp.Method == MITEVEX.Models.EngineModels.HttpMethod.POST)
            {
                stringBuilder.Append(qp.JsonToPost);
            }

            // HMAC-SHA256 of the prehash string with the key secret, Base64-encoded.
            string signature = ComputeHMACSHA256Signature(stringBuilder.ToString(), Key.Secret, SignatureFormat.Base64);

            qp.Headers.AddOrOverride(_accessKeyHeader, Key.Id);
            qp.Headers.AddOrOverride("OK-ACCESS-SIGN", signature);
            qp.Headers.AddOrOverride("OK-ACCESS-TIMESTAMP", timestamp);
            qp.Headers.AddOrOverride(_accessPassPhraseHeader, Key.ThirdEntry!);

            // A missing passphrase throws after the headers are set, so the request is never sent.
            if (string.IsNullOrEmpty(Key.ThirdEntry))
            {
                throw new Exception("The OKX key you are using requires a passphrase. Please ensure you validate this key again and save it.");
            }
        }

        private void SetupPrivateNonTradingRateLimitModelsAndUserIdMapping()
        {
            // Runs in the background without being awaited, so Init returns before the user ID is
            // known.
            Task.Run(async () =>
            {
                try
                {
                    // Polls up to 50 times at 200 ms intervals, waiting at most about 10 seconds
                    // for the user ID.
                    for (int i = 0; i < 50; i++)
                    {
                        if (Key.UserID != 0)
                        {
                            break;
                        }

                        await Task.Delay(200);
                    }

                    if (!string.IsNullOrEmpty(Key.UniqueId) && Key.UserID != 0)
                    {
                        SyncContext.RegisterRateLimitUserId(Key.UniqueId, Key.UserID.ToString());

                        foreach (var kvp in _okxSyncContext.PrivateRateLimitModels)
                        {
                            var endpoint = kvp.Key;
                            var model = kvp.Value;

                            // Only endpoints limited per user get a bucket here; per-instrument
                            // endpoints are handled per request in
                            // SetupPrivateRateLimitModelIfNecessary.
                            if (model.Rule == OKXRateLimitRule.UserID)
                            {
                                // The per-token interval is the window divided by the limit. For
                                // example, 20 requests per 2000 ms gives 100 ms, with integer
                                // division if those fields are integers.
                                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.User, Key.UniqueId, HttpRequestorId, endpoint, 1,
                                                                             model.LimitPerInterval, model.IntervalMilliseconds / model.LimitPerInterval, 0.7m);
                            }
                        }
                    }
                    else
                    {
                        await Logger.LogWarningMessageOnce("Unable to populate OKX private rate limit models due to missing user ID after trying for 10 seconds.", null!);
                    }
                }
                catch (Exception ex)
                {
                    // The logging call is itself guarded, so a logging failure cannot escape the
                    // background task.
                    try
                    {
                        await Logger.Error(ex, nameof(SetupPrivateNonTradingRateLimitModelsAndUserIdMapping));
                    }
                    catch (Exception) { }
                }
            });
        }

        private void SetupPublicRateLimitModel()
        {
            // Scoped to the shared IP with no user id; it passes fixed values 20 and 110 where the
            // private models pass the endpoint limit and per-token interval.
            _okxSyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.SharedIP, "", HttpRequestorId, _okxSyncContext.SharedRateLimitTopic, 1, 20, 110,
                                                         SyncContext.DefaultPercentageQueueLengthToNotify);
        }

        private async Task SetupPrivateRateLimitModelIfNecessary(QueryParameters qp)
        {
            if (qp.PerformAuthentication)
            {
                if (_okxSyncContext.PrivateRateLimitModels.TryGetValue(qp.EndPoint, out var model))
                {
                    // These endpoints are limited per user and instrument, so the bucket is keyed
                    // by the request's first rate-limit topic rather than the endpoint.
                    if (model.Rule == OKXRateLimitRule.UserID_InstrumentID)
                    {
                        // Without a topic there is nothing to key the bucket on, so only a
                        // one-time warning is logged.
                        if (qp.RateLimitTopicsAndWeight.Count > 0)
                        {
                            string topic = qp.RateLimitTopicsAndWeight[0].Topic;
                            SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.User, Key.UniqueId, HttpRequestorId, topic, 1,
                                                                         model.LimitPerInterval, model.IntervalMilliseconds / model.LimitPerInterval, 0.7m);
                        }
                        else
                        {
                            await Logger.LogWarningMessageOnce($"RateLimitTopicsAndWeight not found in OKXHttpRequestor with endpoint {qp.EndPoint}. Please log a feature request with a developer.", null!);
                        }
                    }
                }
                else
                {
                    // Authenticated endpoints absent from PrivateRateLimitModels get no private
                    // bucket, only a one-time warning.
                    await Logger.LogWarningMessageOnce($"Unknown rate limit model inside OKXHttpRequestor with endpoint {qp.EndPoint}. Please log a feature request with a developer.", null!);
                }
            }
        }

        protected override Task PerformLoggingAndCheckRateLimitsExceededOnExchangeException<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // A rate-limit hit is detected either by OKX code 50011 or, case-insensitively, by a
            // message containing "too many requests".
            if ((!string.IsNullOrEmpty(qrb.ExchangeError?.ExchangeErrorCode) && qrb.ExchangeError.ExchangeErrorCode == "50011") ||
                (!string.IsNullOrEmpty(qrb.ExchangeError?.ExchangeErrorMessage) && qrb.ExchangeError.ExchangeErrorMessage.ToLower().Contains("too many requests")))
            {
                // An empty id reports the hit against the shared public limit; authenticated calls
                // report it against the key's user.
                var uniqueId = qp.PerformAuthentication ? Key.UniqueId : "";

                SyncContext.RateLimitsExceeded(uniqueId, HttpRequestorId, qp);
            }

            return Task.CompletedTask;
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // Any failure while parsing the error body is swallowed, leaving the exchange error
            // with only what the base set.
            try
            {
                qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;

                if (!string.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorJson))
                {
                    // The raw error body is parsed as an OKX response; a missing code becomes an
                    // empty string.
                    var okxResponse = DeserializeObject<OKX_QueryResponse_Base<object>>(qrb.ExchangeError.ExchangeErrorJson!, qp, nameof(BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode));

                    qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.OKX,
                                                                          okxResponse.Message,
                                                                          okxResponse.Code.HasValue ? okxResponse.Code.Value.ToString() : "",
                                                                          _exchangeServicePackage.ExchangeErrorHelper);
                }
            }
            catch (Exception) { }
        }
    }
}
