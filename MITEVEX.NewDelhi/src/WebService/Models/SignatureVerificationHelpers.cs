/*
 * Checks an ECDSA-signed HTTP request in stages and returns a success flag with a message naming
 * the first check that failed. A missing header, a stale or non-numeric timestamp, or an
 * unregistered key rejects the request before the body is read. Only then is the body buffered and
 * rewound, so the controller can still read it.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using MITEVEX.Engine.Credentials;

namespace MITEVEX.WebService.Models
{
    /// <summary>
    /// Checks a request signed by SWCryptographyService.SignECDSARequest: the time header within
    /// the tolerance, the public key header known to the key cache, and the signature over time,
    /// method, path and query and body made by that key.
    /// </summary>
    public static class SignatureVerificationHelpers
    {
        public static async Task<(bool Success, string Message)> VerifySignature(IApiKeyCache keyCache, HttpContext context, int timestampToleranceSeconds)
        {
            var request = context.Request;
            string? timestamp = request.Headers[SWCryptographyService.TimestampHeader];
            string? signature = request.Headers[SWCryptographyService.SignatureHeader];
            string? publicKey = request.Headers[SWCryptographyService.PublicKeyHeader];
            if (string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(publicKey))
            {
                return (false, "The request is not signed.");
            }

            // The window is symmetric: with a tolerance of 30, a timestamp 30001 ms in the past or
            // future fails.
            if (!long.TryParse(timestamp, out var milliseconds)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - milliseconds) > timestampToleranceSeconds * 1000L)
            {
                return (false, "The request's timestamp is outside the allowed window.");
            }

            if (!await keyCache.VerifyPublicKeyAsync(publicKey))
            {
                return (false, "The public key is not registered for this server.");
            }

            // The body is read here and rewound for the controller.
            request.EnableBuffering();
            using var reader = new StreamReader(request.Body, Encoding.UTF8, leaveOpen: true);
            var body = await reader.ReadToEndAsync();
            // Without rewinding, the controller would read the body from its end and get nothing.
            request.Body.Position = 0;

            // The fields are joined with no separators, so the signer must build exactly this
            // string.
            var payload = $"{timestamp}{request.Method}{request.Path}{request.QueryString}{body}";
            // Invalid Base64 or an unreadable key throws, and the exception is reported as a
            // signature mismatch instead of escaping.
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                if (ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256))
                {
                    return (true, "");
                }
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            {
            }

            return (false, "The request's signature does not match.");
        }
    }
}
