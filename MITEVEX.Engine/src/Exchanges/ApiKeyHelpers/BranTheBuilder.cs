/*
 * Checks whether a Lighter or Hyperliquid account has approved the builder or integrator code, and
 * builds the link a user opens to sign that approval. All exchange traffic goes through the
 * protected static Request helper over one shared HttpClient, and the derived key helper classes
 * use the same helper. The Lighter link needs calls in a fixed order: key index, then account for
 * its L1 address, then next nonce. After that the approval is signed locally and packed into the
 * link. Unsupported exchanges, testnet sites and failed lookups mostly return null.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.HyperLiquid;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.Engine.Time;
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces;
using System;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.ApiKeyHelpers
{
    public class BranTheBuilder : IBranTheBuilder
    {
        private readonly ILogger _logger;
        /// <summary>
        /// One client is shared by all requests. The ten-minute pooled connection lifetime makes
        /// connections get replaced from time to time, so DNS changes are picked up, and idle
        /// connections close after five minutes.
        /// </summary>
        private readonly static HttpClient _httpClient = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5)
        });

        public async Task<bool?> HasSignedIxnorenBuilderCode(ExchangeSite site, ExchangeName exchange, string walletAddressOrAccountNumber)
        {
            return await HasSignedBuilderCodeInternal(site, exchange, walletAddressOrAccountNumber);
        }

        /// <summary>
        /// Returns null for any exchange other than Lighter or Hyperliquid.
        /// </summary>
        internal static async Task<bool?> HasSignedBuilderCodeInternal(ExchangeSite site, ExchangeName exchange, string walletAddressOrAccountNumber)
        {
            switch (exchange)
            {                
                case ExchangeName.Lighter:
                    return await HasApprovedLighterIntegrator(site, walletAddressOrAccountNumber);

                case ExchangeName.Hyperliquid:
                    return await HasSignedHyperLiquidBuilderCode(site, walletAddressOrAccountNumber);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null on testnet, for a non-numeric account number, or when the account cannot be
        /// read. Otherwise it returns HasApprovedIxnorenAsIntegrator for the account.
        /// </summary>
        private static async Task<bool?> HasApprovedLighterIntegrator(ExchangeSite site, string walletAddressOrAccountNumber)
        {
            if (site == ExchangeSite.Testnet)
            {
                return null;
            }

            if (!long.TryParse(walletAddressOrAccountNumber, out long accountIndex))
            {
                return null;
            }

            var ep = new StringObjectPairCollection();
            ep.Add("by", "index");
            ep.Add("value", accountIndex);

            var accountsResponse = await Request(LighterMainnetHttpRequestor.LighterMainNetLiveURL, "/api/v1/account", ep, null, HttpMethod.Get);
            var accountsInfo = SWSerializer.Deserialize<LighterAccountsInfo>(await accountsResponse.Content.ReadAsStringAsync());

            if (accountsInfo == null)
            {
                return null;
            }

            var account = LighterPrivateExchange.GetLighterAccount(accountsInfo, accountIndex);
            if (account == null)
            {
                return null;
            }

            return LighterPrivateExchange.HasApprovedIxnorenAsIntegrator(account);
        }

        /// <summary>
        /// Unlike the Lighter check, a missing or unparsable fee answer gives false, not null. Only
        /// testnet gives null.
        /// </summary>
        private static async Task<bool?> HasSignedHyperLiquidBuilderCode(ExchangeSite site, string walletAddressOrAccountNumber)
        {
            if (site == ExchangeSite.Testnet)
            {
                return null;
            }

            var uri = "";
            if (site == ExchangeSite.Live)
            {
                uri = HyperLiquidHttpRequestor.HyperLiquidLiveUrl;
            }
            else
            {
                uri = HyperLiquidHttpRequestor.HyperLiquidTestUrl;
            }

            var ep = new StringObjectPairCollection();
            ep.Add("type", "maxBuilderFee");
            // Both addresses are lowercased before sending, so a null wallet address throws here.
            ep.Add("user", walletAddressOrAccountNumber.ToLower());
            ep.Add("builder", HyperLiquidPrivateExchange.BuilderAddress.ToLower());

            var response = await Request(uri, "/info", ep, null, HttpMethod.Post, serialiseToJsonContent: true);

            var res = SWSerializer.Deserialize<decimal?>(await response.Content.ReadAsStringAsync());

            // The reply is a single number, and 10 or more counts as signed: 10 gives true, while
            // 9 or no value gives false.
            if (res.HasValue && res >= 10)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// For Lighter, thirdEntry carries the account id. A null is turned into an empty string,
        /// which then fails to parse and gives null. The secret is used only for Lighter.
        /// </summary>
        public Task<string> GenerateSignBuilderCodeUrl(ExchangeName exchangeName, string key, string secret = "", string thirdEntry = "")
        {
            switch (exchangeName)
            {
                case ExchangeName.Lighter:
                    return GenerateLighterSignBuilderCodeUrl(key, secret, thirdEntry ?? string.Empty);

                case ExchangeName.Hyperliquid:
                    return GenerateHyperLiquidSignBuilderCodeUrl(key);

                default:
                    return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Makes no request; the key goes straight into the link as the expected address.
        /// </summary>
        private Task<string> GenerateHyperLiquidSignBuilderCodeUrl(string apiKey)
        {
            var approveUrl = "https://trading-portal.example/hyperliquid-builder-code?expectedAddress=" + apiKey;

            return Task.FromResult(approveUrl);
        }

        /// <summary>
        /// Any lookup that returns null stops the chain, and the method returns null.
        /// </summary>
        private async Task<string> GenerateLighterSignBuilderCodeUrl(string apiKey, string secret, string accountId)
        {
            if (!long.TryParse(accountId, out long accountIndex))
            {
                return null;
            }

            var ep = new StringObjectPairCollection();
            ep.Add("account_index", accountIndex);

            var apiKeysResponse = await Request(LighterMainnetHttpRequestor.LighterMainNetLiveURL, "/api/v1/apikeys", ep, null, HttpMethod.Get);
            var apiKeysInfo = SWSerializer.Deserialize<LighterApiKeysInfo>(await apiKeysResponse.Content.ReadAsStringAsync());

            if (apiKeysInfo == null)
            {
                return null;
            }

            var apiKeyIndex = LighterPrivateExchange.FindApiKeyIndex(apiKeysInfo, apiKey);
            if (!apiKeyIndex.HasValue)
            {
                return null;
            }

            var ep2 = new StringObjectPairCollection();
            ep2.Add("by", "index");
            ep2.Add("value", accountIndex);

            // The account is read only for its L1Address, which the link carries as
            // expectedAddress.
            var accountsResponse = await Request(LighterMainnetHttpRequestor.LighterMainNetLiveURL, "/api/v1/account", ep2, null, HttpMethod.Get);
            var accountsInfo = SWSerializer.Deserialize<LighterAccountsInfo>(await accountsResponse.Content.ReadAsStringAsync());

            if (accountsInfo == null)
            {
                return null;
            }

            var account = LighterPrivateExchange.GetLighterAccount(accountsInfo, accountIndex);
            if (account == null)
            {
                return null;
            }

            var ep3 = new StringObjectPairCollection();
            ep3.Add("account_index", accountIndex);
            ep3.Add("api_key_index", apiKeyIndex);

            // The nonce is fetched for this exact account and key index because it goes into the
            // signed request.
            var nonceResponse = await Request(LighterMainnetHttpRequestor.LighterMainNetLiveURL, "/api/v1/nextNonce", ep3, null, HttpMethod.Get);
            var response = SWSerializer.Deserialize<LighterNextNonce>(await nonceResponse.Content.ReadAsStringAsync());
            if (response?.Nonce == null)
            {
                return null;
            }

            // All four fee caps are 100, and the approval expires five years from now, given in
            // UTC milliseconds.
            var request = new LighterApproveIntegrator
            {
                IntegratorIndex = 732858,
                MaxPerpsTakerFee = 100,
                MaxPerpsMakerFee = 100,
                MaxSpotTakerFee = 100,
                MaxSpotMakerFee = 100,
                ApprovalExpiry = TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow.AddYears(5)),
                ApiKeyIndex = apiKeyIndex.Value,
                AccountIndex = accountIndex,
                Nonce = response.Nonce.Value
            };

            // Initialize authentication manager with API key
            var authManager = new LighterAuthenticationManager();
            authManager.Init(LighterMainnetHttpRequestor.LighterMainNetLiveURL, secret, 304, apiKeyIndex.Value, accountIndex);

            // Signing happens locally with the secret. The result carries both the transaction
            // info and the message to sign.
            var signedApprove = authManager.CreateSignApproveIntegrator(request);

            // Each string is UTF-8 encoded, then Base64 encoded, then URL-escaped. Base64 can
            // contain '+', '/' and '=', which would otherwise be read as query syntax.
            var txInfoEncoded = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(signedApprove.TxInfo)));
            var messageToSignEncoded = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(signedApprove.MessageToSign)));
            return $"https://trading-portal.example/lighter-integrator?expectedAddress={account.L1Address}&accountIndex={accountIndex}&txInfo={txInfoEncoded}&txMessageToSign={messageToSignEncoded}";
        }

        /// <summary>
        /// Builds the URL from the base, endpoint and parameters. When serialiseToJsonContent is
        /// set, the same parameters are also serialised as a JSON body. The response is returned
        /// unread, so callers read and deserialize the content themselves.
        /// </summary>
        protected static async Task<HttpResponseMessage> Request(string restUrl, string endpoint, StringObjectPairCollection parameters, StringObjectPairCollection headers, HttpMethod httpMethod, bool serialiseToJsonContent = false)
        {
            var url = WebRequestHelpers.CreateURL(restUrl, endpoint, parameters);

            var request = new HttpRequestMessage
            {
                // Explicitly hint HTTP/2 but allow fallback
                Version = new Version(2, 0),
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };

            request.RequestUri = new Uri(url);
            request.Method = httpMethod;

            if (serialiseToJsonContent)
            {
                var jsonBody =
                    SWSerializer.Serialize(
                        parameters.ToDictionary()
                    );

                request.Content =
                    new StringContent(
                        jsonBody,
                        Encoding.UTF8,
                        "application/json"
                    );
            }

            // Add headers
            if (headers != null)
            {
                // Each header value is turned to text with ToString and added without validation,
                // so a token goes in unchanged; a null value would throw.
                for (int i = 0; i < headers.Count; i++)
                {
                    var headerKey = headers[i].Key;
                    var headerValue = headers[i].Value.ToString();
                    request.Headers.TryAddWithoutValidation(headerKey, headerValue);
                }
            }

            // ResponseHeadersRead returns once the headers arrive instead of buffering the whole response
            var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead
            );

            return response;
        }




    }
}
