/*
 * Supplies the shared REST pipeline that exchange-specific requestors derive from: Query stamps a
 * feedback record, waits on the sync context's rate limits, sends the subclass's Request, and
 * parses rate-limit headers in the background. It then turns failures into an ExchangeError,
 * writes a rest-log line and deserializes the body. Subclasses supply the request, the
 * venue-specific error detection and optional rate-limit parsing. Helpers for building URLs,
 * headers, JSON bodies and HMAC-SHA256 signatures are there for those subclasses. A static counter
 * shared by every instance numbers the feedback records.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Settings;
using MITEVEX.Engine.Time;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges
{
    public abstract class HttpRequestorBase : IEngineHttpRequestorBase
    {
        internal const string PrivateDataRedactedValue = "Private data excluded from logs.";


        #region Fields

        /// <summary>
        /// Set by the constructor only when createDefaultHttpClient is true; otherwise it stays
        /// null until a subclass assigns it.
        /// </summary>
        protected HttpClient _httpClient;
        protected readonly IEngineExchangeServicePackage _exchangeServicePackage;

        //Rest request data for logging and feedback
        static long _id = 0;
        /// <summary>
        /// Guards _id so that concurrent requests across all instances get distinct, increasing
        /// ids.
        /// </summary>
        static SemaphoreSlim _restRequestIdSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Keys are matched with the set's default case-sensitive comparison; while the sets are
        /// empty, nothing is redacted from error copies.
        /// </summary>
        internal HashSet<string> PrivateHeadersToRedactFromLogs = [];
        internal HashSet<string> PrivateParametersToRedactFromLogs = [];

        #endregion

        #region Properties

        protected ILogger Logger { get; }

        public RestLogger RestLogger { get; private set; }

        public ApiKey Key { get; private set; }

        public IEngineSyncContext SyncContext { get; private set; }

        public string URL_TEST { get; protected set; }

        public string URL_LIVE { get; protected set; }

        /// <summary>
        /// Every site other than Live resolves to URL_TEST. A configured exchange base address
        /// replaces the host, keeping the path under it.
        /// </summary>
        public string BASE_URL => WithConfiguredHost(Key.Site != ExchangeSite.Live ? URL_TEST : URL_LIVE);

        /// <summary>
        /// The ExchangeRestBaseAddress setting; a venue with its own address setting clears it, so
        /// its own wins.
        /// </summary>
        protected string? _configuredBaseAddress;

        /// <summary>
        /// Keeps only the path of url and appends it to the configured address, with trailing
        /// slashes trimmed from both, so the original host, port and any query are dropped. For
        /// example, a live URL whose path is "/api/v3/" becomes the configured address followed by
        /// "/api/v3". An empty setting or a URL that is not absolute returns url unchanged.
        /// </summary>
        protected string WithConfiguredHost(string url)
            => string.IsNullOrEmpty(_configuredBaseAddress) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ? url : _configuredBaseAddress.TrimEnd('/') + uri.AbsolutePath.TrimEnd('/');

        public event EventHandler<RestRequestFeedbackDTO> OnRestRequestFeedback;

        public string HttpRequestorId { get; protected set; } = "";


        #endregion

        #region Constructor
        /// <summary>
        /// Reads ExchangeRestBaseAddress once here, so a later change to engine settings does not
        /// reach this instance; a null settings service leaves the override null.
        /// </summary>
        public HttpRequestorBase(
            ApiKey key,
            IEngineSyncContext syncContext,
            RestLogger restLogger,
            IEngineExchangeServicePackage exchangeServicePackage,
            bool createDefaultHttpClient = true)
        {
            _exchangeServicePackage = exchangeServicePackage;
            _configuredBaseAddress = exchangeServicePackage.EngineSettingsService?.GetEngineSettingsClone().ExchangeRestBaseAddress;

            if (createDefaultHttpClient)
            {
                _httpClient = CreateDefaultHttpClient();
            }
            Logger = exchangeServicePackage.Logger;
            Key = key;
            SyncContext = syncContext;
            RestLogger = restLogger;
        }
        #endregion

        #region Virtuals



        #endregion

        #region Public Methods

        /// <summary>
        /// Does nothing by default; derived requestors can override it for setup that has to be
        /// awaited.
        /// </summary>
        public virtual async Task Init() { }


        protected HttpClient CreateDefaultHttpClient()
        {
            return new HttpClient(new SocketsHttpHandler
            {
                // Optional: Configure pooling lifetime (useful for load balancing)
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5)
            });
        }

        /// <summary>
        /// Queries and returns the desired type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="qp"></param>
        /// <returns></returns>
        /// <exception cref="ExchangeException"></exception>
        public async Task<QueryResponseBase<T>> Query<T>(QueryParameters qp)
        {
            // The id is taken from the static counter before any waiting, so ids follow creation
            // order rather than send order.
            RestRequestFeedbackDTO feedback = await NewRestRequestFeedback(qp.ToString(), HttpRequestorId);
            feedback.Exchange = Key.ExchangeName;

            QueryResponseBase<T> qrb = new QueryResponseBase<T>();
            try
            {
                // When rate limits are consumed, feedback is raised once before the possibly long
                // wait and again after it, so listeners can see the request queued and then
                // started.
                if (SyncContext.ShouldConsumeRateLimitsAndWait)
                {
                    await SendRestRequestFeedback(feedback);
                    await SyncContext.WaitIfNecessaryAndConsumeRateLimits(Key, HttpRequestorId, qp);
                }

                feedback.StartTime = SWDateTime.UTCNow;
                // The same timestamp goes on the feedback and the query, so the rest log and any
                // signing based on RequestTimeUTC agree.
                qp.RequestTimeUTC = feedback.StartTime.Value;
                await SendRestRequestFeedback(feedback);

                string responseString;

                using (HttpResponseMessage response = await Request(qp))
                {

                    qrb.StatusCode = response.StatusCode;
                    qrb.ResponseHeaders = ExtractWebHeaders(response);
                    // This runs in the background and is not awaited, so rate-limit state on the
                    // sync context may update after Query has returned.
                    ParseHeadersIntoRateLimits(qrb.ResponseHeaders, qp); // we are trying to parse... class found by headers in sub class.


                    if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                        || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        // Both 429 and 403 go through this hook; the base version does nothing.
                        ModelRateLimitsExceededStatusCode(qp);
                    }

                    feedback.StatusCode = response.StatusCode;

                    responseString = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        // The error is recorded with the raw body before the subclass looks inside
                        // the body for venue-specific details.
                        SetExchangeErrorIfNot2xxStatusCode(response, responseString, qp, qrb, feedback);
                        BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode(qrb, qp);
                    }

                    // The body is kept even on failure, so the despite-2xx check below also runs
                    // on error replies.
                    qrb.ResultJson = responseString;
                }
            }
            catch (System.Exception e)
            {
                // A thrown request leaves ResultJson null, so the despite-2xx check is skipped and
                // the error built here causes the throw below.
                HandleWebException(e, qp, qrb);
            }
            finally
            {
                // The end time and the log entry are written whether the request succeeded, failed
                // by status or threw.
                feedback.EndTime = SWDateTime.UTCNow;
                await SendRestRequestFeedback(feedback);

                //Writes to rest log.
                string additionalInfo = GetAdditionalInfoForRestLog(qp);

                // Uses the weight of the first shared rate-limit topic; with no shared topic the
                // log shows a blank weight.
                int? weight = qp.RateLimitTopicsAndWeight.Where(x => x.Shared).FirstOrDefault()?.Weight;

                await WriteToRestLog(Key.ExchangeName, feedback, weight, qp.EndPoint, additionalInfo);
            }

            if (!string.IsNullOrEmpty(qrb.ResultJson))
            {
                BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode(qrb, qp);
            }

            if (qrb.ExchangeError != null)
            {
                await PerformLoggingAndCheckRateLimitsExceededOnExchangeException(qrb, qp);
                throw new ExchangeException(qrb.ExchangeError);
            }

            // Runs only when no error was found; an empty body yields default(T) and invalid JSON
            // throws an ExchangeException from DeserializeObject.
            qrb.Result = DeserializeObject<T>(qrb.ResultJson, qp);

            return qrb;
        }

        protected abstract Task<HttpResponseMessage> Request(QueryParameters qp);

        protected abstract void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp);

        protected abstract void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp);

        protected virtual string GetAdditionalInfoForRestLog(QueryParameters qp) => string.Empty;

        protected virtual Task ParseRateLimitsAndSetOnSyncContext(Dictionary<string, string> headers, QueryParameters parms) => Task.CompletedTask;
        protected virtual Task ParseRateLimitsAndSetOnSyncContext(Dictionary<string, string> headers, Dictionary<string, string> paramDict, QueryParameters queryParams) => Task.CompletedTask;

        /// <summary>
        /// The parameters are copied to a dictionary on the caller's thread before the task starts,
        /// so later changes to qp.Parameters do not affect what the parser sees. Exceptions from
        /// the parser are logged, and a failure while logging is swallowed, so nothing escapes the
        /// unobserved task. Only the three-argument overload is called from here.
        /// </summary>
        protected void ParseHeadersIntoRateLimits(Dictionary<string, string> headers, QueryParameters queryParams)
        {
            var dict = queryParams.Parameters.ToStringStringDictionary();

            _ = Task.Run(async () =>
            {
                try
                {
                    await ParseRateLimitsAndSetOnSyncContext(headers, dict, queryParams);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await Logger.Error(ex, "ParseHeadersIntoRateLimits");

                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Keys compare case-insensitively and only the first value of each header is kept; headers
        /// with an empty first value are skipped. Content headers such as Content-Type are not in
        /// response.Headers and so are not included.
        /// </summary>
        Dictionary<string, string> ExtractWebHeaders(HttpResponseMessage webResponse)
        {
            var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in webResponse.Headers)
            {
                string v = header.Value.FirstOrDefault();
                if (!string.IsNullOrEmpty(v))
                {
                    h.TryAdd(header.Key, v);
                }
            }
            return h;
        }

        protected virtual void ModelRateLimitsExceededStatusCode(QueryParameters qp) { }

        /// <summary>
        /// Handlers run synchronously on the calling thread; an exception from a subscriber is
        /// logged and never reaches Query.
        /// </summary>
        async Task SendRestRequestFeedback(RestRequestFeedbackDTO feedback)
        {
            try
            {
                OnRestRequestFeedback?.Invoke(this, feedback);
            }
            catch (System.Exception e)
            {
                await Logger.Error(e, "SendRestRequestFeedback");
            }
        }

        /// <summary>
        /// Fixed-width fields keep the columns aligned across entries; Error shows "True" only when
        /// an exchange error was attached to the feedback.
        /// </summary>
        async Task WriteToRestLog(ExchangeName exchangeName, RestRequestFeedbackDTO feedback, int? sharedTopicWeight, string endPoint, string additionalInfo)
        {
            if (feedback == null) return;

            if (RestLogger == null) return;

            string error = feedback.ExchangeError == null ? "" : "True";

            await RestLogger.AddEntry(
                $"Exch: {exchangeName,15}, StartUTC: {feedback.StartTime,19}, EndUTC: {feedback.EndTime,19}, Dur: {feedback.DurationInMilliseconds(),7:N0}, Error: {error,4}, S/Weight: {sharedTopicWeight,3}, Endpoint: {endPoint,30}, Additional: {additionalInfo}");
        }

        /// <summary>
        /// Converts the engine's current UTC clock to milliseconds; no server round trip is made
        /// here.
        /// </summary>
        public long GetServerUtcMillisecondsEstimate()
        {
            return TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow);
        }

        //PrivateRequest: if you need to do a post verb, but don't want to send post parameters on the url, set excludePostParams to true
        protected HttpRequestMessage CreateStandardRequestMessage(QueryParameters qp, bool excludePostParams = false)
        {
            // HTTP/2 is requested but the connection may fall back to HTTP/1.1.
            var hrm = new HttpRequestMessage()
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };

            bool passPostParameters = qp.Method == HttpMethod.Post && excludePostParams;
            // When the method is Post and excludePostParams is true, the parameters are left off
            // the URL, so the caller has to put them in the body.
            string aUrl = CreateURL(BASE_URL, qp.EndPoint, passPostParameters ? [] : qp.Parameters);

            hrm.RequestUri = new Uri(aUrl);
            hrm.Method = WebRequestHelpers.ConvertToHttpMethod(qp.Method);
            return hrm;
        }

        /// <summary>
        /// For a coordinated batch, each sender sets its own event and then blocks its thread until
        /// every handle in the batch is set, so all requests leave together. The send time is then
        /// stored at SyncHelper.Id, which must be a valid index into DateTimeUTCs. Without a
        /// SyncHelper, or if the coordinator does not know the batch, the method returns at once.
        /// </summary>
        protected void WaitForSynchronizedSendOperationsIfNecessary(QueryParameters qp)
        {
            //Check if this is part of a bulk or sync operation, and if so, wait until all operations are ready to go.
            if (qp.SyncHelper != null
                && _exchangeServicePackage.SyncSendCoordinator.
                TryGetSWSyncSendInfo(qp.SyncHelper.Guid, out SWSyncSendInfo swSyncSendInfo))
            {
                //AWAIT WAIT HANDLE SIGNAL
                qp.SyncHelper.ManualResetEvent.Set();
                WaitHandle.WaitAll(swSyncSendInfo.WaitHandles);
                swSyncSendInfo.DateTimeUTCs[qp.SyncHelper.Id] = SWDateTime.UTCNow;
            }
        }

        /// <summary>
        /// TryAddWithoutValidation returns false on a header it rejects, and that header is then
        /// silently not sent; each header value must be non-null for ToString.
        /// </summary>
        protected void AddHeadersToRequestIfPresent(HttpRequestMessage request, QueryParameters qp)
        {
            if (qp.Headers != null)
            {
                for (int i = 0; i < qp.Headers.Count; i++)
                {
                    string key = qp.Headers[i].Key;
                    string value = qp.Headers[i].Value.ToString();
                    request.Headers.TryAddWithoutValidation(key, value);
                }
            }
        }

        /// <summary>
        /// A body is attached only for Post with non-empty JSON; other verbs are sent without
        /// content.
        /// </summary>
        protected void AddJsonToPostIfNecessary(HttpRequestMessage request, QueryParameters qp)
        {
            if (qp.Method == HttpMethod.Post && !string.IsNullOrEmpty(qp.JsonToPost))
            {
                request.Content = new StringContent(qp.JsonToPost, System.Text.Encoding.UTF8, "application/json");
            }
        }
        protected virtual string CreateURL(string restURL, string apiMethod, StringObjectPairCollection parameters)
        {
            return WebRequestHelpers.CreateURL(restURL, apiMethod, parameters);
        }

        protected virtual string CreateURLMethodAndParameters(string apiMethod, StringObjectPairCollection parameters)
        {
            return WebRequestHelpers.CreateURLMethodAndParameters(apiMethod, parameters);
        }

        protected virtual string GetQueryString(StringObjectPairCollection parameters)
        {
            return WebRequestHelpers.GetQueryString(parameters);
        }

        /// <summary>
        /// The query is appended only when there is at least one parameter, so parameters must not
        /// be null.
        /// </summary>
        protected virtual Uri GetRelativeUri(string endPoint, StringObjectPairCollection parameters)
        {
            string sParms = GetQueryString(parameters);

            if (parameters.Count > 0)
            {
                return new Uri(endPoint + "?" + sParms, UriKind.Relative);
            }
            else
            {
                return new Uri(endPoint ?? "", UriKind.Relative);
            }
        }

        /// <summary>
        /// For an HttpRequestException the inner message is preferred because it usually holds the
        /// underlying socket or TLS cause.
        /// </summary>
        protected virtual void HandleWebException(System.Exception e, QueryParameters qp, QueryResponseBase qrb, [CallerMemberName] string callingMemberName = "")
        {
            PopulateExchangeErrorFromQueryParameters(qp, qrb, callingMemberName);

            qrb.ExchangeError.Exception = e;

            if (qrb.ExchangeError.Exception is System.Net.Http.HttpRequestException httpEx)
            {
                qrb.ExchangeError.ExchangeErrorResponseString = httpEx.InnerException?.Message ?? httpEx.Message;
            }
        }

        /// <summary>
        /// The raw body is stored both as the response string and as the JSON, so subclass parsers
        /// can work from either.
        /// </summary>
        protected void SetExchangeErrorIfNot2xxStatusCode(HttpResponseMessage response, string responseString, QueryParameters qp, QueryResponseBase qrb, RestRequestFeedbackDTO feedback, [CallerMemberName] string callingMemberName = "")
        {
            //Populate with info from request params
            PopulateExchangeErrorFromQueryParameters(qp, qrb, callingMemberName);

            qrb.ExchangeError.Exception = new HttpResponseException(response.StatusCode, responseString);
            qrb.ExchangeError.HttpStatusCode = response.StatusCode;
            qrb.ExchangeError.WebHeaderCollection = ConvertHeaders(response.Headers);
            qrb.ExchangeError.ExchangeErrorResponseString = responseString;
            qrb.ExchangeError.ExchangeErrorJson = responseString;

            //Release hold to store this error with rest log.
            feedback.ExchangeError = qrb.ExchangeError;
        }

        /// <summary>
        /// An existing ExchangeError is reused and updated rather than replaced. Parameters and
        /// headers are copied into new collections, and any key in the redaction sets is replaced
        /// with PrivateDataRedactedValue, so secrets such as signatures stay out of logged errors.
        /// A null qp leaves only the key, caller and base URL filled in.
        /// </summary>
        public virtual void PopulateExchangeErrorFromQueryParameters(QueryParameters qp, QueryResponseBase qrb, [CallerMemberName] string callingMemberName = "")
        {
            qrb.ExchangeError ??= new ExchangeError();
            qrb.ExchangeError.ApiKey = Key.GetApiKeyDTO();
            qrb.ExchangeError.CallingMethodName = callingMemberName;
            qrb.ExchangeError.Base_URL = BASE_URL;

            if (qp != null)
            {
                qrb.ExchangeError.EndPoint = qp.EndPoint;
                qrb.ExchangeError.HttpMethod = qp.Method;
                qrb.ExchangeError.PerformAuthentication = qp.PerformAuthentication;

                //Create copy
                qrb.ExchangeError.Parameters = [];
                if (qp.Parameters != null)
                {
                    foreach (var item in qp.Parameters)
                    {
                        if (PrivateParametersToRedactFromLogs.Contains(item.Key))
                        {
                            qrb.ExchangeError.Parameters.Add(item.Key, PrivateDataRedactedValue);
                        }
                        else
                        {
                            qrb.ExchangeError.Parameters.Add(item);
                        }
                    }
                }

                //Create copy
                qrb.ExchangeError.Headers = [];
                if (qp.Headers != null)
                {
                    foreach (var item in qp.Headers)
                    {
                        if (PrivateHeadersToRedactFromLogs.Contains(item.Key))
                        {
                            qrb.ExchangeError.Headers.Add(item.Key, PrivateDataRedactedValue);
                        }
                        else
                        {
                            qrb.ExchangeError.Headers.Add(item);
                        }
                    }
                }
            }
        }

        WebHeaderCollection ConvertHeaders(HttpResponseHeaders headers)
        {
            var h = new WebHeaderCollection();

            foreach (var header in headers)
            {
                foreach (string value in header.Value)
                {
                    h.Add(header.Key, value);
                }
            }
            return h;
        }

        /// <summary>
        /// Reads a venue's error reply (TError) from the response text into the exchange error:
        /// its message and code as the venue names them. A reply that isn't one is left alone.
        /// </summary>
        protected void SetExchangeErrorFromReply<T, TError>(QueryResponseBase<T> qrb, QueryParameters qp, Func<TError, (string? Message, string? Code)> read)
        {
            // This requires qrb.ExchangeError to be set already, normally by
            // SetExchangeErrorIfNot2xxStatusCode.
            qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
            if (string.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorJson))
            {
                return;
            }
            try
            {
                // A body that does not parse as TError still gets recorded in JsonErrors by
                // DeserializeObject, and its ExchangeException is swallowed below. A null message
                // leaves the existing error text unchanged.
                if (DeserializeObject<TError>(qrb.ExchangeError.ExchangeErrorJson, qp) is { } error && read(error) is { Message: not null } found)
                {
                    qrb.ExchangeError.SetExchangeErrorMessageAndCode(Key.ExchangeName, found.Message, found.Code, _exchangeServicePackage.ExchangeErrorHelper);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empty or null JSON returns default(T) without calling the serializer. On failure the
        /// JSON is recorded against the key's UniqueId, and a fresh ExchangeError is built from qp
        /// with the exception and the source JSON, then thrown.
        /// </summary>
        public virtual T DeserializeObject<T>(string json, QueryParameters qp, [CallerMemberName] string callerMemberName = "")
        {
            try
            {
                return string.IsNullOrEmpty(json) ? default : SWSerializer.Deserialize<T>(json);
            }
            catch (System.Exception ex)
            {
                _exchangeServicePackage.JsonErrors.AddError(Key.UniqueId, json, ex, qp);

                QueryResponseBase qrb = new QueryResponseBase();
                PopulateExchangeErrorFromQueryParameters(qp, qrb, callerMemberName);
                qrb.ExchangeError.Exception = ex;
                qrb.ExchangeError.ExchangeErrorJson = json;
                qrb.ExchangeError.ExchangeErrorMessage = $"Error deserializing JSON to {typeof(T)}. Source JSON in ExchangeErrorJson parameter.";

                throw new ExchangeException(qrb.ExchangeError);
            }
        }

        protected virtual Task PerformLoggingAndCheckRateLimitsExceededOnExchangeException<T>(
            QueryResponseBase<T> qrb,
            QueryParameters qp)
        {
            return Task.CompletedTask;
        }

        #endregion

        #region Private/protected Methods

        /// <summary>
        /// Message bytes go into a pooled array that may be longer than byteCount, so the hash is
        /// computed over exactly byteCount bytes. HexLowercase and HexWithoutDashes give the same
        /// text: a 32-byte hash becomes 64 lowercase hex characters, while Base64 gives 44
        /// characters. An unsupported format throws, and the buffer is still returned and cleared
        /// in finally.
        /// </summary>
        protected string ComputeHMACSHA256Signature(string message, string secret, SignatureFormat format = SignatureFormat.Base64)
        {
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(message);

            // Rent from the pool instead of 'stackalloc'
            // We rent it just in case the user passes a very large message (>256 bytes).
            byte[] messageBytes = ArrayPool<byte>.Shared.Rent(byteCount);

            try
            {
                byte[] secretBytes = System.Text.Encoding.UTF8.GetBytes(secret);
                System.Text.Encoding.UTF8.GetBytes(message, 0, message.Length, messageBytes, 0);
                // The key is the UTF-8 bytes of the secret.
                using var hmac = new HMACSHA256(secretBytes);

                // Compute Hash
                byte[] hashBytes = hmac.ComputeHash(messageBytes, 0, byteCount);


                // Format the output only (the compute step is already done)
                return format switch
                {
                    SignatureFormat.Base64 => Convert.ToBase64String(hashBytes),
                    SignatureFormat.HexLowercase => Convert.ToHexString(hashBytes).ToLower(),
                    SignatureFormat.HexWithoutDashes => BitConverter.ToString(hashBytes).Replace("-", "").ToLower(),
                    _ => throw new ArgumentException($"Unsupported format: {format}"),
                };
            }
            finally
            {
                // ALWAYS return the buffer to the pool to prevent memory leaks
                ArrayPool<byte>.Shared.Return(messageBytes, clearArray: true);
            }
        }

        /// <summary>
        /// string.CompareTo uses the current culture's ordering, not ordinal, and List.Sort is
        /// unstable, so the relative order of duplicate keys is not guaranteed. The collection is
        /// cleared and refilled in place, so other holders of qp.Parameters see the sorted order.
        /// </summary>
        protected void SortParameters(QueryParameters qp)
        {
            var list = qp.Parameters.ToList();
            list.Sort((x, y) => x.Key.CompareTo(y.Key));

            qp.Parameters.Clear();
            foreach (var item in list)
            {
                qp.Parameters.Add(item);
            }
        }

        /// <summary>
        /// The first id is 1; the value is read inside the lock, so each caller gets its own
        /// number.
        /// </summary>
        static async Task<long> GetNextId()
        {
            try
            {
                await _restRequestIdSemaphore.WaitAsync();

                _id = _id + 1;
                return _id;
            }
            finally
            {
                _restRequestIdSemaphore.Release();
            }
        }

        public static async Task<RestRequestFeedbackDTO> NewRestRequestFeedback(string message, string httpRequestorId = "")
        {
            // The record carries the NodeId of the engine instance that created it.
            var dto = new RestRequestFeedbackDTO(await GetNextId(), message, httpRequestorId);

            //Stamp the machine/instance that created this feedback
            return dto.Stamp(EngineStatics.NodeId);
        }

        #endregion

        #region Dispose

        /// <summary>
        /// When no default client was created and a subclass never set one, _httpClient is null and
        /// nothing is disposed.
        /// </summary>
        public virtual void Dispose()
        {
            _httpClient?.Dispose();
        }

        #endregion
    }

    #region IEngineHttpRequestorBase
    /// <summary>
    /// Exposes the requestor's public surface to the rest of the engine.
    /// </summary>
    public interface IEngineHttpRequestorBase : IDisposable
    {
        /// <summary>
        /// HttpRequestorBase declares its own public BASE_URL, which implements this member, so
        /// calls through the interface on that class still apply the configured base address; this
        /// default body applies only to implementers without their own.
        /// </summary>
        public string BASE_URL
        {
            get
            {
                if (Key.Site != ExchangeSite.Live)
                {
                    return URL_TEST;
                }
                else
                {
                    return URL_LIVE;
                }
            }
        }

        public RestLogger RestLogger { get; }

        public ApiKey Key { get; }

        public IEngineSyncContext SyncContext { get; }

        public string HttpRequestorId { get; }

        public string URL_TEST { get; }

        public string URL_LIVE { get; }

        public event EventHandler<RestRequestFeedbackDTO> OnRestRequestFeedback;

        Task Init();
        Task<QueryResponseBase<T>> Query<T>(QueryParameters qp);
        long GetServerUtcMillisecondsEstimate();
        void PopulateExchangeErrorFromQueryParameters(QueryParameters qp, QueryResponseBase qrb, [CallerMemberName] string callingMemberName = "");
        T DeserializeObject<T>(string json, QueryParameters qp, [CallerMemberName] string callerMemberName = "");
    }
    #endregion

}
