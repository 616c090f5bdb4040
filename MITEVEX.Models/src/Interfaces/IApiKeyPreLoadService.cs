namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// Provides pre-load operations that can be performed on an API key
    /// <b>before</b> it has been persisted or fully hydrated for trading.
    /// </summary>
    public interface IApiKeyPreLoadService : IBranTheBuilder
    {
        /// <summary>
        /// Determines whether the account identified by <paramref name="accountId"/> supports
        /// account-tier changes for the given Lighter API key.
        /// </summary>
        /// <param name="apiKey">The Lighter private key.</param>
        /// <param name="secret">The corresponding API prefix.</param>
        /// <param name="accountId">The <c>account_index</c> of the Lighter account to query.</param>
        /// <returns>
        /// <c>true</c> when the account supports tier changes; <c>false</c> when it does not;
        /// <c>null</c> when status is indeterminate.
        /// </returns>
        Task<bool?> IsLighterAccountTierSupported(string apiKey, string secret, string accountId);

        /// <summary>
        /// Changes the Lighter account tier for the account identified by <paramref name="accountId"/>.
        /// </summary>
        /// <param name="apiKey">The Lighter private key.</param>
        /// <param name="secret">The corresponding API prefix.</param>
        /// <param name="accountId">The numeric <c>account_index</c> of the target Lighter account.</param>
        /// <param name="tier">The tier to change to.</param>
        /// <returns>Whether the change succeeded, together with an error text.</returns>
        Task<(bool success, string error)> ChangeLighterAccountTier(string apiKey, string secret, string accountId, string tier);

        /// <summary>
        /// Calculates the number of trading LITs staked by a Lighter account.
        /// </summary>
        /// <param name="apiKey">The API key for the Lighter account to query.</param>
        /// <param name="secret">The API prefix for the Lighter account to query.</param>
        /// <param name="accountId">The <c>account_index</c> of the Lighter account to query.</param>
        /// <returns>
        /// The effective staked LITs, or <c>null</c> when it cannot be determined.
        /// </returns>
        Task<decimal?> TryGetLighterEffectiveLitStakes(string apiKey, string secret, string accountId);
    }
}
