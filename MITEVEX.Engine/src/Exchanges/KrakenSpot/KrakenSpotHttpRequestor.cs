/*
 * Sends Kraken spot REST calls. Public calls go out as built. Private calls are rewritten into a
 * signed form POST, whose nonce comes from a lock-free counter shared by every call on this
 * requestor. Replies are then checked for Kraken's error list, which can arrive under status 200,
 * and turned into an exchange error coded from the first error text.
 */
using System.Security.Cryptography;
using System.Text;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.KrakenSpot
{
    /// <summary>
    /// Kraken spot REST. A private call is a form POST with a nonce, signed as API-Sign: the
    /// base64 HMAC-SHA512, keyed with the decoded secret, of the path and the SHA-256 of the nonce
    /// and the form.
    /// </summary>
    public class KrakenSpotHttpRequestor : HttpRequestorBase
    {
        /// <summary>
        /// The last nonce handed out, shared across threads. It is read and written only through
        /// Interlocked, so concurrent calls never get the same value.
        /// </summary>
        private long _lastNonce;

        public KrakenSpotHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage)
        {
            URL_TEST = URL_LIVE = "https://api.kraken.com";
            PrivateHeadersToRedactFromLogs = ["API-Key", "API-Sign"];
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            if (!qp.PerformAuthentication)
            {
                using var publicRequest = CreateStandardRequestMessage(qp);
                return await _httpClient.SendAsync(publicRequest, HttpCompletionOption.ResponseHeadersRead);
            }
            // Authenticated calls are always sent as POST, whatever method the caller set, and qp
            // is changed in place.
            qp.Method = HttpMethod.POST;
            long nonce = NextNonce();
            // The nonce comes first, then each parameter with its key and value percent-escaped.
            // With nonce 1700 and pair=BTC/USD this gives nonce=1700&pair=BTC%2FUSD. Sign hashes
            // this exact string, so the body sent must be this same text.
            string form = string.Join("&", new[] { "nonce=" + nonce }.Concat(qp.Parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value.ToString()!)}")));
            using var request = CreateStandardRequestMessage(qp, excludePostParams: true);
            request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            request.Headers.Add("API-Key", Key.Id);
            request.Headers.Add("API-Sign", Sign(qp.EndPoint, nonce, form));
            AddHeadersToRequestIfPresent(request, qp);
            WaitForSynchronizedSendOperationsIfNecessary(qp);
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        public string Sign(string path, long nonce, string form)
        {
            // The nonce's text is followed by the form, which itself starts with nonce=, so nonce
            // 1700 hashes as 1700nonce=1700&pair=..., with the raw 32-byte digest appended to the
            // path's bytes next.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(nonce + form));
            byte[] message = Encoding.UTF8.GetBytes(path).Concat(hash).ToArray();
            // The secret must be base64, or FromBase64String throws FormatException. The 64-byte
            // HMAC-SHA512 result goes out as base64 in API-Sign.
            return Convert.ToBase64String(HMACSHA512.HashData(Convert.FromBase64String(Key.Secret), message));
        }

        /// <summary>
        /// Nonces rise with every call, even within one millisecond.
        /// </summary>
        private long NextNonce()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long last, next;
            do
            {
                last = Interlocked.Read(ref _lastNonce);
                // Takes the clock unless it would not rise. With now 5000 and last 4999 the result
                // is 5000. With now 5000 and last 5000, or after the clock steps back to 4990, the
                // result is last + 1 = 5001.
                next = Math.Max(now, last + 1);
            } while (Interlocked.CompareExchange(ref _lastNonce, next, last) != last);
            return next;
        }

        /// <summary>
        /// Kraken answers errors with status 200 and the error texts, as "EGeneral:Invalid arguments".
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            var errors = DeserializeObject<KrakenSpotResponse<System.Text.Json.JsonElement>>(qrb.ResultJson, qp)?.Error;
            if (errors is { Count: > 0 })
            {
                PopulateExchangeErrorFromQueryParameters(qp, qrb);
                qrb.ExchangeError.ExchangeErrorJson = qrb.ResultJson;
                // All texts form the message, and the code is the first text up to its first
                // colon, so EGeneral:Invalid arguments gives code EGeneral. A text with no colon
                // becomes the code whole.
                qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.KrakenSpot, string.Join("; ", errors), errors[0].Split(':')[0], _exchangeServicePackage.ExchangeErrorHelper);
            }
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            qrb.ExchangeError.ExchangeErrorJson = qrb.ExchangeError.ExchangeErrorResponseString;
        }
    }
}
