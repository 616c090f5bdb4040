/*
 * Sends REST calls to the UPbit API and keeps the sync context's rate-limit state in step with the
 * exchange. For authenticated calls, Request first joins the parameters into a query string,
 * hashes it with SHA-512 and signs a JWT carrying that hash. It stores the JWT as a Bearer
 * Authorization header on the query parameters before the HTTP message is built. Token buckets are
 * created per topic in the constructor, either public or keyed to the API key. After each
 * response, the Remaining-Req header feeds remaining counts back to the sync context, and 429
 * replies or matching error codes and messages report exceeded limits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MITEVEX.Engine.Credentials;
using System.Net.Http;
using System.Net.Http.Headers;
using MITEVEX.Core;
using System.Net;
using System.IO;
using System.Windows;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.WebService.Models;
using MITEVEX.Models.EngineModels;
using System.Security.Cryptography;
using System.Buffers;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

using MITEVEX.Engine.Models.Private;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitHttpRequestor : HttpRequestorBase
    {
        /// <summary>
        /// This header name is used both to carry the token and to redact it from logs.
        /// </summary>
        const string _authorizationHeaderParameter = "Authorization";

        public UPbitHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage, true)
        {
            // Keeps the signed bearer token out of the request logs.
            PrivateHeadersToRedactFromLogs = new HashSet<string> { _authorizationHeaderParameter };

            this.URL_TEST = "No Testnet";
            this.URL_LIVE = "https://api.upbit.com";
            // With this set, HttpClient sends an Expect: 100-continue header on requests with a
            // body and waits for the server's interim reply before sending the body.
            this._httpClient.DefaultRequestHeaders.ExpectContinue = true;

            // Runs after the base constructor because it reads Key and HttpRequestorId.
            SetupRateLimits();
        }

        //https://www.upbit.com/service_center/guide
        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            // The auth headers are written into qp rather than onto the message, so this must run
            // before the message is built and the qp headers are copied onto it below.
            if (qp.PerformAuthentication)
            {
                AddAuthenticationHeaders(qp);
            }

            using HttpRequestMessage request = CreateStandardRequestMessage(qp);

            //set the request headers from headers parameters if present
            AddHeadersToRequestIfPresent(request, qp);

            // Blocks here until the sync context's rate-limit buckets allow the send.
            WaitForSynchronizedSendOperationsIfNecessary(qp);

            // ResponseHeadersRead completes once the headers arrive, leaving the body to be read
            // later by the caller.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        //https://docs.upbit.com/docs/user-request-guide
        private void AddAuthenticationHeaders(QueryParameters qp)
        {
            // Build query string from parameters
            var queryBuilder = new StringBuilder();
            // The parameters are joined in enumeration order with values unescaped, e.g.
            // market=KRW-BTC and state=wait give "market=KRW-BTC&state=wait".
            foreach (var param in qp.Parameters)
            {
                if (queryBuilder.Length > 0)
                    queryBuilder.Append('&');
                queryBuilder.Append(param.Key).Append('=').Append(param.Value);
            }
            // With no parameters this is an empty string, which is still hashed and signed.
            string queryString = queryBuilder.ToString();
            
            // Compute query hash
            string queryHash = ComputeQueryHash(queryString);
            
            // Create JWT token
            var jwt = GetAuthToken(queryHash);
            
            // Add Content-Type header
            qp.Headers.AddOrOverride("Content-Type", "application/json");
            
            // Add Authorization header with Bearer token
            qp.Headers.AddOrOverride(_authorizationHeaderParameter, jwt);
        }

        /// <summary>
        /// Returns the lowercase hex SHA-512 digest of the UTF-8 bytes of the query string.
        /// </summary>
        private string ComputeQueryHash(string queryString)
        {
            // Use ArrayPool for better performance
            int queryLength = Encoding.UTF8.GetByteCount(queryString);
            // Rent may hand back a larger array than requested, so queryLength, not the array
            // length, bounds the bytes used.
            byte[] rentedBuffer = ArrayPool<byte>.Shared.Rent(queryLength);
            try
            {
                Encoding.UTF8.GetBytes(queryString, 0, queryString.Length, rentedBuffer, 0);
                
                using (var sha512 = SHA512.Create())
                {
                    // Only the first queryLength bytes are hashed, so leftover bytes in a larger
                    // rented array never affect the digest.
                    byte[] hashBytes = sha512.ComputeHash(rentedBuffer, 0, queryLength);
                    
                    // Convert to hex string using StringBuilder (more efficient than BitConverter.ToString().Replace())
                    var sb = new StringBuilder(hashBytes.Length * 2);
                    foreach (byte b in hashBytes)
                    {
                        // Each byte becomes two lowercase hex digits, so the 64-byte digest yields
                        // a 128-character string.
                        sb.AppendFormat("{0:x2}", b);
                    }
                    return sb.ToString();
                }
            }
            finally
            {
                // Passing true zeroes the buffer before it goes back to the shared pool, so the
                // query bytes are not left behind for the next renter.
                ArrayPool<byte>.Shared.Return(rentedBuffer, true);
            }
        }

        /// <summary>
        /// Receives the query hash despite the parameter name, and returns a complete Authorization
        /// header value.
        /// </summary>
        private string GetAuthToken(string queryString)
        {
            // The nonce is a fresh GUID on every call, so no two tokens carry the same payload.
            var payload = new JwtPayload
            {
                { "access_key", Key.Id },
                { "nonce", Guid.NewGuid().ToString() },
            };

            payload.Add("query_hash", queryString);
            payload.Add("query_hash_alg", "SHA512");
            
            // The token is signed with HMAC-SHA256 using the API secret's bytes as the symmetric
            // key.
            var securityToken = new JwtSecurityToken(
                header: new JwtHeader(new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.Default.GetBytes(Key.Secret)),
                    SecurityAlgorithms.HmacSha256)),
                payload: payload);

            string jwt = new JwtSecurityTokenHandler().WriteToken(securityToken);
            // The "Bearer " prefix makes the result usable as the header value unchanged.
            return $"Bearer {jwt}";
        }

        /// <summary>
        /// A key with a null Id gets only public buckets, shared under an empty key id. Any other
        /// key gets private buckets under its UniqueId, with separate default and order topics.
        /// </summary>
        private void SetupRateLimits()
        {
            //default public API
            if (Key.Id == null)
            {
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PublicEndpoint, "", HttpRequestorId, "crix-trades", 1, 10, 1000, 0.8M); //10 per second
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PublicEndpoint, "", HttpRequestorId, "orderbook", 1, 10, 1000, 0.8M); //10 per second
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PublicEndpoint, "", HttpRequestorId, "market", 1, 10, 1000, 0.8M); //10 per second
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PublicEndpoint, "", HttpRequestorId, "ticker", 1, 10, 1000, 0.8M); //10 per second

                //candle has separate buckets (it caps at 10 but this cap is on another bucket from the above)
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PublicEndpoint, "", HttpRequestorId, "candle", 10, 10, 1000, 0.8M); //10 per second
            }
            else
            {
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PrivateEndpoint, Key.UniqueId, HttpRequestorId, "default", 1, 30, 1_000, 0.8M); //30 per second
                SyncContext.CreateTokenBucketRateLimitModel(RateLimitScope.PrivateEndpoint, Key.UniqueId, HttpRequestorId, "order", 1, 8, 1_000, 0.8M); //8 per second

            }
        }

        /// <summary>
        /// Adds nothing of its own and passes straight through to the base logic.
        /// </summary>
        protected override async Task ParseRateLimitsAndSetOnSyncContext(Dictionary<string, string> headers, Dictionary<string, string> paramDict, QueryParameters queryParams)
        {
            await base.ParseRateLimitsAndSetOnSyncContext(headers, paramDict, queryParams);
        }
        /// <summary>
        /// Converts UPbit's Remaining-Req header into RateLimitAvailable entries for the sync
        /// context.
        /// </summary>
        protected override async Task ParseRateLimitsAndSetOnSyncContext(Dictionary<string, string> headers, QueryParameters parms)
        {
            var rateLimitsAvl = new List<RateLimitAvailable>();

            if (headers.TryGetValue("Remaining-Req", out string rateLimitHeader))
            {
                var parts = rateLimitHeader.Split(";");
                // Only a header with exactly three ';'-separated parts is used; any other shape is
                // ignored.
                if (parts.Count() == 3)
                {
                    string group = parts[0].Replace("group=", "").Trim();

                    // The third part holds the seconds count, and the middle part is not read. For
                    // example, "group=order;...;sec=7" reports 7 remaining for the topic "order".
                    var secString = parts[2].Replace("sec=", "").Trim();

                    // A non-numeric sec value skips the update, but the unknown-group check below
                    // still runs.
                    if (int.TryParse(secString, out int secRemaining))
                    {
                        // Authenticated responses count against the key's UniqueId and public ones
                        // against the empty id, matching how the buckets were created.
                        var rateLimitAvl = new RateLimitAvailable(parms.PerformAuthentication ? Key.UniqueId : "",
                            HttpRequestorId, group, secRemaining);
                        rateLimitsAvl.Add(rateLimitAvl);
                    }

                    // Requires SyncContext to be a UPbitSyncContext, otherwise the cast throws. An
                    // unknown group is only logged once, and its count is still passed to
                    // UpdateRateLimits.
                    if (!((UPbitSyncContext)SyncContext).KnownTopic(group))
                    {
                        if (!headers.TryGetValue("Limit-By-Ip", out string limitByIp))
                        {
                            // This fallback only affects the text of the log message.
                            limitByIp = "NotSpecified";
                        }
                        await Logger.LogErrorMessageOnce($"Rate limits not applied {parms.EndPoint}. Group: {group}. rateLimitHeader: {rateLimitHeader}. " +
                              $"LimitByIp: {limitByIp}", "ParseRateLimitsAndSetOnSyncContext");
                    }
                }
            }

            // UpdateRateLimits is skipped when the header was absent or could not be parsed.
            if (rateLimitsAvl.Count > 0)
            {
                await SyncContext.UpdateRateLimits(rateLimitsAvl);
            }
        }

        /// <summary>
        /// Left empty, so a 2xx response is never turned into an exchange error.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // Any exception during parsing skips the remaining steps and leaves the error as built
            // so far. The 429 report runs first, so it still takes effect even if the body is
            // unreadable.
            try
            {
                // A 429 counts as a limit hit no matter what the body contains.
                if (qrb.ExchangeError.HttpStatusCode == HttpStatusCode.TooManyRequests)
                {
                    SyncContext.RateLimitsExceeded(qp.PerformAuthentication ? Key.UniqueId.ToString() : "", HttpRequestorId, qp);
                }

                UPbitErrorMessage? result = SWSerializer.Deserialize<UPbitErrorMessage>(qrb.ExchangeError.ExchangeErrorResponseString);
                // UPbit returns errors either nested under an error object or as a flat object, so
                // the body is parsed a second time as the flat detail shape when the nested one is
                // missing.
                if (result != null && result.ErrorDetail == null) //handle an edgecase where the 2 error detail exchanges display different signatures
                {
                    result.ErrorDetail = SWSerializer.Deserialize<UPbitErrorDetail>(qrb.ExchangeError.ExchangeErrorResponseString);
                }

                if (result?.ErrorDetail != null)
                {
                    // A detail with Name "N" and Message "M" gives the message "N: M" and the code
                    // "N".
                    qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.UPbit, $"{result.ErrorDetail.Name}: {result.ErrorDetail.Message}", result.ErrorDetail.Name, _exchangeServicePackage.ExchangeErrorHelper);
                }
                else
                {
                    // The warning is raised only when no error detail could be read from the body.
                    if (!string.IsNullOrEmpty(qrb.ExchangeError.ExchangeErrorJson))
                    {
                        Logger.LogWarningMessageOnce($"UPbit encountered a WebException with JSON - Please send logs so that the development team can handle this.", qrb.ExchangeError.ExchangeErrorJson);
                    }
                }

                // Later consumers see the raw response body in ExchangeErrorJson.
                qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
            }
            catch (Exception)
            {
            }

        }



        protected override Task PerformLoggingAndCheckRateLimitsExceededOnExchangeException<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            // Treats either error code 50011 or a message containing "too many requests", matched
            // case-insensitively, as a rate-limit hit.
            if ((!string.IsNullOrEmpty(qrb.ExchangeError?.ExchangeErrorCode)) && (qrb.ExchangeError?.ExchangeErrorCode == "50011") || //current_limit exceeded error
                (!string.IsNullOrEmpty(qrb.ExchangeError?.ExchangeErrorMessage) && qrb.ExchangeError.ExchangeErrorMessage.ToLower().Contains("too many requests")))
            {
                SyncContext.RateLimitsExceeded(qp.PerformAuthentication ? Key.UniqueId : "", HttpRequestorId, qp);
            }
            // All work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
