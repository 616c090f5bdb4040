/*
 * Works with a Lighter mainnet account through authenticated calls: it reads the account's tier
 * and EffectiveLitStakes from the account limits endpoint and asks for a tier change. Every
 * authenticated call first parses the account id as a number. It then finds the index of apiKey
 * among the account's keys and gets an auth token with the secret. Only then does it send the
 * request, with that token in the authorization header. A failed step ends the call early, as null
 * for reads or as a false result with a message for the tier change.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.Models.Interfaces;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.ApiKeyHelpers
{
    /// <summary>
    /// Extends BranTheBuilder to reuse its static Request helper and its builder-code checks.
    /// </summary>
    public class ApiKeyPreLoadService : BranTheBuilder, IApiKeyPreLoadService
    {
        public async Task<bool?> IsLighterAccountTierSupported(string apiKey, string secret, string accountId)
        {
            return await IsLighterAccountTierSupportedInternal(apiKey, secret, accountId);
        }

        /// <summary>
        /// Returns null when the limits cannot be fetched or have no tier name. Returns true only
        /// for the exact, case-sensitive names "plus" and "premium", and false for any other name,
        /// e.g. "Premium" gives false.
        /// </summary>
        internal static async Task<bool?> IsLighterAccountTierSupportedInternal(string apiKey, string secret, string accountId)
        {
            var accountLimits = await TryGetLighterAccountLimits(apiKey, secret, accountId);

            if (string.IsNullOrEmpty(accountLimits?.UserTierName))
            {
                return null;
            }

            return accountLimits.UserTierName == "plus" || accountLimits.UserTierName == "premium";
        }

        /// <summary>
        /// Returns null when the id, key match, token or limits lookup fails.
        /// </summary>
        public async Task<decimal?> TryGetLighterEffectiveLitStakes(string apiKey, string secret, string accountId)
        {
            var accountLimits = await TryGetLighterAccountLimits(apiKey, secret, accountId);
            return accountLimits?.EffectiveLitStakes;
        }

        /// <summary>
        /// Success needs both a success HTTP status and a body Code of 200. For example, HTTP 200
        /// with Code 400 and an empty Message fails with the "code 400" text. A body that does not
        /// deserialize fails with the status number and the raw content in the message.
        /// </summary>
        public async Task<(bool success, string error)> ChangeLighterAccountTier(string apiKey, string secret, string accountId, string tier)
        {
            if (!long.TryParse(accountId, out long accountIndex))
            {
                return (false, "Invalid account index " + accountId + ".");
            }

            var authToken = await TryGetLighterAuthToken(apiKey, secret, accountIndex);
            if (authToken == null)
            {
                return (false, "Could not authenticate with Lighter. Please ensure the api key details are correct.");
            }

            var ep = new StringObjectPairCollection();
            ep.Add("account_index", accountIndex);
            ep.Add("new_tier", tier);

            var headers = new StringObjectPairCollection();
            headers.Add("authorization", authToken);

            var response = await Request(LighterMainnetHttpRequestor.LighterMainNetLiveURL, "/api/v1/changeAccountTier", ep, headers, HttpMethod.Post);
            var responseContent = await response.Content.ReadAsStringAsync();

            var restResponse = SWSerializer.Deserialize<LighterRestResponseBase>(responseContent);

            if (restResponse == null)
            {
                return (false, $"Unexpected response from Lighter ({(int)response.StatusCode}): {responseContent}");
            }

            if (!response.IsSuccessStatusCode || restResponse.Code != 200)
            {
                return (false, string.IsNullOrEmpty(restResponse.Message) ? $"Lighter rejected the account tier change (code {restResponse.Code})." : restResponse.Message);
            }

            return (true, string.Empty);
        }

        /// <summary>
        /// Shared by the tier and stakes reads. Returns null for a non-numeric id or a missing
        /// token, and otherwise whatever the body deserializes to, which may itself be null.
        /// </summary>
        private static async Task<LighterAccountLimit> TryGetLighterAccountLimits(string apiKey, string secret, string accountId)
        {
            if (!long.TryParse(accountId, out long accountIndex))
            {
                return null;
            }

            var authToken = await TryGetLighterAuthToken(apiKey, secret, accountIndex);
            if (authToken == null)
            {
                return null;
            }

            var ep = new StringObjectPairCollection();
            ep.Add("account_index", accountIndex);

            var headers = new StringObjectPairCollection();
            headers.Add("authorization", authToken);

            var response = await Request(LighterMainnetHttpRequestor.LighterMainNetLiveURL, "/api/v1/accountLimits", ep, headers, HttpMethod.Get);

            return SWSerializer.Deserialize<LighterAccountLimit>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The key index comes from matching apiKey in the account's key list. Without a match no
        /// token is requested and null is returned.
        /// </summary>
        private static async Task<string> TryGetLighterAuthToken(string apiKey, string secret, long accountIndex)
        {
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

            var authManager = new LighterAuthenticationManager();
            // A new auth manager is built for every token request and is not kept after it.
            authManager.Init(LighterMainnetHttpRequestor.LighterMainNetLiveURL, secret, 304, apiKeyIndex.Value, accountIndex);
            return await authManager.AuthTokenProvider.RequestAuthToken();
        }
    }
}
