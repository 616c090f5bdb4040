using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// Extends <see cref="IApiKeyPreLoadService"/> with 
    /// methods used at API-key creation time only.
    /// </summary>
    public interface IApiKeyEntryHelper : IApiKeyPreLoadService, IBranTheBuilder
    {
        /// <summary>
        /// Attempts to determine the Lighter <c>account_index</c> for the supplied private key.
        /// </summary>
        /// <param name="accountId">The Lighter account number to start scanning from.</param>
        /// <param name="apiKey">The Lighter private key.</param>
        /// <returns>
        /// The numeric <c>account_index</c> as a string on success; otherwise null.
        /// </returns>
        Task<string?> TryGetLighterKeyIndex(string accountId, string apiKey);

        /// <summary>
        /// Retrieves the Lighter L1 address associated with the given account index.
        /// </summary>
        /// <param name="accountIndex">The Lighter account index.</param>
        /// <returns>
        /// The L1 address on success; otherwise null.
        /// </returns>
        Task<string?> TryGetLighterL1Address(string accountIndex);

        /// <summary>
        /// Returns the list of decentralised-exchange identifiers that Hyperliquid
        /// currently supports.
        /// </summary>
        /// <param name="site">The Hyperliquid site (main-net or test-net).</param>
        /// <returns>
        /// A list of DEX identifier strings on success; otherwise an empty list.
        /// </returns>
        Task<List<string>> TryGetHyperliquidDexes(ExchangeSite site);
    }
}
