using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Coinbase
{
    /// <summary>
    /// Advanced Trade REST. A private call carries a CDP bearer token: a JWT signed with the key's
    /// EC private key (ES256) over the method, host and path, valid for two minutes.
    /// </summary>
    public class CoinbaseHttpRequestor : HttpRequestorBase
    {
        public CoinbaseHttpRequestor(ApiKey key, IEngineSyncContext syncContext, RestLogger restLogger, bool isPrivate, IEngineExchangeServicePackage exchangeServicePackage)
            : base(key, syncContext, restLogger, exchangeServicePackage)
        {
            URL_TEST = URL_LIVE = "https://api.coinbase.com";
            PrivateHeadersToRedactFromLogs = ["Authorization"];
        }

        protected override async Task<HttpResponseMessage> Request(QueryParameters qp)
        {
            using var request = CreateStandardRequestMessage(qp, excludePostParams: true);
            AddJsonToPostIfNecessary(request, qp);
            if (qp.PerformAuthentication)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CreateJwt(request.Method.Method, request.RequestUri!));
            }
            AddHeadersToRequestIfPresent(request, qp);
            WaitForSynchronizedSendOperationsIfNecessary(qp);
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        }

        /// <summary>
        /// The key's name is its id and its secret the PEM of its EC private key.
        /// </summary>
        public string CreateJwt(string method, Uri uri)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(Key.Secret);
            var header = new JwtHeader(new SigningCredentials(new ECDsaSecurityKey(ecdsa), SecurityAlgorithms.EcdsaSha256))
            {
                ["kid"] = Key.Id,
                ["nonce"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            };
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = new JwtPayload
            {
                ["sub"] = Key.Id,
                ["iss"] = "cdp",
                ["nbf"] = now,
                ["exp"] = now + 120,
                ["uri"] = $"{method} {uri.Host}{uri.AbsolutePath}",
            };
            return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload));
        }

        /// <summary>
        /// A successful reply carries no error envelope.
        /// </summary>
        protected override void BuildExchangeErrorIfThereIsInformationInResultDespite2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
        }

        protected override void BuildExchangeErrorIfThereIsInformationInResultGivenNon2xxStatusCode<T>(QueryResponseBase<T> qrb, QueryParameters qp)
        {
            try
            {
                var error = DeserializeObject<CoinbaseError>(qrb.ExchangeError.ExchangeErrorResponseString, qp);
                qrb.ExchangeError.SetExchangeErrorMessageAndCode(ExchangeName.Coinbase, error?.Message, error?.Error, _exchangeServicePackage.ExchangeErrorHelper);
            }
            catch (ExchangeException)
            {
                // Not an error envelope: the raw reply stays the message.
            }
        }
    }
}
