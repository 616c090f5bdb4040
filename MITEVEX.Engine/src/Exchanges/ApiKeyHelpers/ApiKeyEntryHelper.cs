/*
 * Looks up details that help fill in exchange API key entries: the Lighter L1 address and API key
 * index for a numeric account id, and the Hyperliquid perp dexes as display strings. Each method
 * checks its input, sends one request through the inherited static Request helper and deserializes
 * the body. A missing or unparsable result becomes null, or an empty list for the dexes.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.HyperLiquid;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.WebService.Models;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.ApiKeyHelpers
{
    /// <summary>
    /// Inherits the Lighter tier checks and builder-code checks from its base classes, and adds
    /// lookups that send no authorization header.
    /// </summary>
    public class ApiKeyEntryHelper : ApiKeyPreLoadService, IApiKeyEntryHelper
    {
        /// <summary>
        /// Returns null when the id is not a whole number, when the body does not deserialize, or
        /// when no account with that index is in the response.
        /// </summary>
        public async Task<string> TryGetLighterL1Address(string accountId)
        {
            if (!long.TryParse(accountId, out long accountIndex))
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

            return account.L1Address;
        }

        /// <summary>
        /// Lists the account's API keys and returns the index that matches apiKey as text, e.g. a
        /// match at index 3 gives "3". Returns null when the id does not parse or no key matches.
        /// </summary>
        public async Task<string> TryGetLighterKeyIndex(string accountId, string apiKey)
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
            return apiKeyIndex?.ToString();
        }

        public async Task<List<string>> TryGetHyperliquidDexes(ExchangeSite site)
        {
            using var httpClient = new HttpClient();

            var uri = "";
            // Any site other than Live uses the test URL.
            if (site == ExchangeSite.Live)
            {
                uri = HyperLiquidHttpRequestor.HyperLiquidLiveUrl;
            }
            else
            {
                uri = HyperLiquidHttpRequestor.HyperLiquidTestUrl;
            }

            var ep = new StringObjectPairCollection();
            ep.Add("type", "perpDexs");

            // With serialiseToJsonContent set, the parameters are posted as a JSON body.
            var response = await Request(uri, "/info", ep, null, HttpMethod.Post, serialiseToJsonContent: true);

            var res = SWSerializer.Deserialize<List<HyperliquidDex>>(await response.Content.ReadAsStringAsync());

            if (res == null)
            {
                return new List<string>();
            }

            // Null entries are dropped and each dex becomes "Name (FullName)", so Name "xyz" with
            // FullName "Xyz Markets" gives "xyz (Xyz Markets)".
            return res.Where(x => x != null).Select(x => x.Name + " (" + x.FullName + ")").ToList();
        }
    }
}
