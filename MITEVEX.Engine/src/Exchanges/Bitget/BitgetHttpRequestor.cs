/*
 * Sends Bitget REST requests and manages their client-side rate limits. For authenticated queries
 * it adds key, passphrase and timestamp headers plus a Base64 HMAC-SHA256 signature over the
 * timestamp, upper-case method, endpoint, key-sorted query string and JSON body, then sorts the
 * parameters and sends. Init picks rate-limit models by IsPrivate. A private requestor registers a
 * shared exchange-wide bucket, per-account endpoint buckets, and per-user buckets once a user ID
 * appears in the background; a public one registers per-endpoint exchange buckets. After each
 * response, the weights declared on the query are reported to the sync context, and error bodies
 * are parsed for Bitget's msg and code.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using MITEVEX.WebService.Models;
using System.Net;
using System.Text;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using StringObjectPair = System.Collections.Generic.KeyValuePair<string, object>;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    public class BitgetHttpRequestor : HttpRequestorBase
    {
        #region Properties

        /// <summary>
        /// This cast requires the sync context passed to the constructor to be a BitgetSyncContext;
        /// any other type throws InvalidCastException on first use.
        /// </summary>
        protected BitgetSyncContext _bitgetSyncContext => (BitgetSyncContext)SyncContext;

        /// <summary>
        /// These two header names go into PrivateHeadersToRedactFromLogs; the ACCESS-SIGN and
        /// ACCESS-TIMESTAMP headers are not in that set.
        /// </summary>
        private const string _accessKeyHeader = "ACCESS-KEY";
        private const string _accessPassPhraseHeader = "ACCESS-PASSPHRASE";
        /// <summary>
        /// Set once in the constructor; Init uses it to choose between private and public
        /// rate-limit models.
        /// </summary>
        public bool IsPrivate { get; private set; }

        #endregion

        #region Constructors

        public BitgetHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, bool isPrivate, IEngineExchangeServicePackage exchangeServicePackage) : base(key, syncContext, restLogger, exchangeServicePackage)
        {
            PrivateHeadersToRedactFromLogs = new HashSet<string>()
            {
                _accessKeyHeader,
                _accessPassPhraseHeader
            };

            URL_LIVE = "https://api.bitget.com";
            URL_TEST = "https://api.bitget.com";

            IsPrivate = isPrivate;
            // This id tags every rate-limit model, usage report and exceeded-limit call this
            // requestor makes.
            HttpRequestorId = "bitget-requestor";
        }

        /// <summary>
        /// base.Init runs before any rate-limit model is registered.
        /// </summary>
        public async override Task Init()
        {
            await base.Init();

            if (IsPrivate)
            {
                SetupPrivateRateLimitModels();
            }
            else
            {
                SetupPublicRateLimitModels();
            }
        }

        #endregion

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            // The signature is computed here, before SortParameters. This still matches, because
            // GenerateSignature sorts the query string on its own.
            if (qp.PerformAuthentication)
            {
                AddAuthenticationHeaders(qp);
            }

            SortParameters(qp);

            using HttpRequestMessage request = CreateStandardRequestMessage(qp);

            AddHeadersToRequestIfPresent(request, qp);

            // The body is attached only when JsonToPost is non-empty, and the same text was
            // appended to the signature, so the body must not change after signing.
            if (!string.IsNullOrEmpty(qp.JsonToPost))
            {
                request.Content = new StringContent(qp.JsonToPost, Encoding.UTF8, "application/json");
            }

            // This may block until synchronized send operations allow this query to go out.
            WaitForSynchronizedSendOperationsIfNecessary(qp);

            // ResponseHeadersRead lets the call return as soon as headers arrive, leaving the body
            // to be read afterwards.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        private void AddAuthenticationHeaders(QueryParameters qp)
        {
            // One timestamp string, in milliseconds from the server-time estimate, feeds both the
            // signature and the ACCESS-TIMESTAMP header, so the two always agree.
            string timestamp = GetServerUtcMillisecondsEstimate().ToString();

            qp.Headers.AddOrOverride(_accessKeyHeader, Key.Id);
            qp.Headers.AddOrOverride("ACCESS-SIGN", GenerateSignature(qp, timestamp));
            qp.Headers.AddOrOverride(_accessPassPhraseHeader, Key.ThirdEntry);
            qp.Headers.AddOrOverride("ACCESS-TIMESTAMP", timestamp);
            qp.Headers.AddOrOverride("locale", "en-US");
            qp.Headers.AddOrOverride("Content-Type", "application/json");
        }

        /// <summary>
        /// Rebuilds the parameter collection in key order using string CompareTo, for example
        /// {symbol, limit} becomes {limit, symbol}. List.Sort is not stable, so entries with equal
        /// keys may swap.
        /// </summary>
        private void SortParameters(QueryParameters qp)
        {
            List<StringObjectPair> sortedParams = qp.Parameters.ToList();

            sortedParams.Sort((x, y) => x.Key.CompareTo(y.Key));

            qp.Parameters.Clear();
            foreach (var param in sortedParams)
            {
                qp.Parameters.Add(param);
            }
        }

        private string GenerateQueryString(StringObjectPairCollection parameters)
        {
            // Drops any parameter named body and writes values as-is through interpolation, for
            // example limit=5&symbol=BTCUSDT.
            return string.Join("&", parameters.Where(kvp => kvp.Key != "body").Select(kvp => $"{kvp.Key}={kvp.Value}"));
        }

        /// <summary>
        /// Builds the prehash string as timestamp + METHOD + endpoint + optional ?sorted-query +
        /// body. For example, timestamp T, method get, endpoint E, parameters b=2 and a=1, and no
        /// body give T + "GET" + E + "?a=1&amp;b=2".
        /// </summary>
        private string GenerateSignature(QueryParameters qp, string timestamp)
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.Append(timestamp);
            stringBuilder.Append(qp.Method.ToString().ToUpper());
            stringBuilder.Append(qp.EndPoint);
            string queryString = GenerateQueryString(qp.Parameters);
            if (!string.IsNullOrEmpty(queryString))
            {
                //  Bitget docs does specify that the params in queryString need to be sorted in ascendic ASCII order 
                var sortedParams = queryString
                               .Split('&')
                               .Select(part => part.Split('='))
                               .OrderBy(x => x[0])
                               .Select(x => x[0] + "=" + x[1]);
                // Each pair is rebuilt from only its first two '='-separated parts before
                // rejoining with '&'.
                string sortedQueryString = string.Join("&", sortedParams);

                stringBuilder.Append("?");
                stringBuilder.Append(sortedQueryString);
            }

            if (!string.IsNullOrEmpty(qp.JsonToPost))
            {
                stringBuilder.Append(qp.JsonToPost);
            }

            string prehashString = stringBuilder.ToString();

            // The prehash string is signed with the key secret and returned as Base64 for the
            // ACCESS-SIGN header.
            return ComputeHMACSHA256Signature(prehashString, Key.Secret, SignatureFormat.Base64);
        }

        protected override void ModelRateLimitsExceededStatusCode(QueryParameters qp)
        {
            // When a rate-limit status code comes back, the shared topic is removed from this
            // query's topics before deciding whether to requeue it.
            qp.RateLimitTopicsAndWeight = qp.RateLimitTopicsAndWeight.Where(x => x.Topic != SyncContext.SharedRateLimitTopic).ToList();

            //  But if the query is on one of the request queue specific rate limits, it is then thrown into the queue.
            if (_bitgetSyncContext.UIDRateLimitModels.Keys.Contains(qp.EndPoint) || _bitgetSyncContext.Private1PerSecRateLimitModels.Keys.Contains(qp.EndPoint) || _bitgetSyncContext.IPRateLimitModels.Keys.Contains(qp.EndPoint))
            {
                // Endpoints listed only in PrivateIgnoreRateLimitModels are not checked above, so
                // they never reach this call.
                _bitgetSyncContext.RateLimitsExceeded(Key.UniqueId.ToString(), HttpRequestorId, qp);
            }
        }

        private void SetupPrivateRateLimitModels()
        {
            //  In addition to the below shared rate limit, Bitget has specific rate limits per endpoint. Some with a max extra weight of 1 (shared with the one below) and some with a max extra weight of 10.
            SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Exchange, "", HttpRequestorId, _bitgetSyncContext.SharedRateLimitTopic, 1, 6000, 10, SyncContext.DefaultPercentageQueueLengthToNotify);

            // Account-scoped bucket per endpoint. The refill interval is IntervalMilliseconds /
            // LimitPerInterval, so 10 requests per 1000 ms gives one token every 100 ms.
            foreach (var pair in _bitgetSyncContext.Private1PerSecRateLimitModels)
            {
                string endpoint = pair.Key;
                BitgetRateLimitModel model = pair.Value;

                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Account, Key.UniqueId, HttpRequestorId, endpoint, 1, model.LimitPerInterval, model.IntervalMilliseconds / model.LimitPerInterval, model.PercentageQueueLengthToNotify);
            }

            // These endpoints get the same account-scoped buckets as the one-per-second group.
            foreach (var pair in _bitgetSyncContext.PrivateIgnoreRateLimitModels)
            {
                string endpoint = pair.Key;
                BitgetRateLimitModel model = pair.Value;

                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Account, Key.UniqueId, HttpRequestorId, endpoint, 1, model.LimitPerInterval, model.IntervalMilliseconds / model.LimitPerInterval, model.PercentageQueueLengthToNotify);
            }

            // This returns at once; the user-scoped models appear later, if at all, from the
            // background task.
            SetupPrivateUIDRateLimitModels();
        }

        private void SetupPrivateUIDRateLimitModels()
        {
            //  Deliberately not using Tasks.WhenAll etc or else main engine would hang whilst setting this up. As shared Bitget rate limit will still  be evaluated before processing quiries there is no issue here
            _ = Task.Run(async () =>
            {
                try
                {
                    // Polls up to 50 times with 200 ms delays, about 10 seconds, and stops early
                    // once UserID is non-zero.
                    for (int i = 0; i < 50 && Key.UserID == 0; i++)
                    {
                        await Task.Delay(200);
                    }

                    // If UserID is still zero, a single warning is logged and no user-scoped
                    // models are created, leaving only the shared and account limits.
                    if (Key.UserID == 0)
                    {
                        await Logger.LogWarningMessageOnce("Unable to populate Bitget UID rate limit models due to missing user ID after trying for 10 seconds.");
                        return;
                    }

                    // The user ID is registered with the sync context before any User-scope model
                    // is created for it.
                    SyncContext.RegisterRateLimitUserId(Key.UniqueId, Key.UserID.ToString());

                    foreach (var pair in _bitgetSyncContext.UIDRateLimitModels)
                    {
                        string endpoint = pair.Key;
                        BitgetRateLimitModel model = pair.Value;

                        SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.User, Key.UniqueId, HttpRequestorId, endpoint, 1, model.LimitPerInterval, model.IntervalMilliseconds / model.LimitPerInterval, model.PercentageQueueLengthToNotify);
                    }
                }
                catch (Exception ex)
                {
                    // The nested try keeps a failure in logging from escaping the background task;
                    // the second exception is discarded.
                    try
                    {
                        await Logger.Error(ex, "SetupPrivateUIDRateLimitModels");
                    }
                    catch (Exception ex2)
                    {
                        _ = ex2;
                    }
                }
            });
        }

        private void SetupPublicRateLimitModels()
        {
            foreach (var pair in _bitgetSyncContext.IPRateLimitModels)
            {
                string endpoint = pair.Key;
                BitgetRateLimitModel model = pair.Value;

                // Public buckets are exchange-scoped with an empty account id and use the sync
                // context's default notify percentage instead of the model's own.
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.Exchange, "", HttpRequestorId, endpoint, 1, model.LimitPerInterval, model.IntervalMilliseconds / model.LimitPerInterval, SyncContext.DefaultPercentageQueueLengthToNotify);
            }
        }

        /// <summary>
        /// The response headers are not read; usage is taken only from the topics and weights
        /// declared on the query.
        /// </summary>
        protected override async Task ParseRateLimitsAndSetOnSyncContext(Dictionary<string, string> headers, QueryParameters parms)
        {
            List<RateLimitUsed> rateLimitsUsed = new();

            //  Bitget has no shared rate limit counter headers as for example Binance and Kucoin.
            //  Rate limits are set by client side code without any hard information as to what Bitget has registered or not in their rate limiting mechanism.
            if (parms.RateLimitTopicsAndWeight.Count > 0)
            {
                foreach (RateLimitTopicAndWeight rltw in parms.RateLimitTopicsAndWeight)
                {
                    RateLimitUsed rlu = new RateLimitUsed(Key.UniqueId.ToString(), HttpRequestorId, rltw.Topic, rltw.Weight);
                    rateLimitsUsed.Add(rlu);
                }
            }

            // UpdateRateLimits is skipped when the query declared no topics.
            if (rateLimitsUsed.Count > 0)
            {
                await SyncContext.UpdateRateLimits(rateLimitsUsed);
            }
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            if (!string.IsNullOrEmpty(qrb.ResultJson))
            {
                // This is a plain substring test: a 2xx body containing success anywhere counts as
                // no error, and any other non-empty body is parsed as an error.
                if (!qrb.ResultJson.Contains("success"))
                {
                    BuildExchangeErrorIfThereIsInformationInResult(qrb, qp);
                }
            }
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            BuildExchangeErrorIfThereIsInformationInResult(qrb, qp);
        }

        private void BuildExchangeErrorIfThereIsInformationInResult<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // The raw error text is stored as the error JSON before parsing, so it stays available
            // even if parsing fails.
            qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;

            if (!string.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorJson))
            {
                try
                {
                    // The body is parsed as a Bitget base response with string data, and its msg
                    // and Code go to the exchange error helper. A parse exception is caught and
                    // leaves only the raw JSON set.
                    Bitget_Query_Response_Base<string>? er = DeserializeObject<Bitget_Query_Response_Base<string>>(qrb.ExchangeError.ExchangeErrorJson, qp, "BuildExchangeErrorIfThereIsInformationInResult");

                    if (er is not null)
                    {
                        qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.Bitget, er.msg, er.Code, _exchangeServicePackage.ExchangeErrorHelper);
                    }
                }
                catch
                {

                }
            }
        }
    }
}
