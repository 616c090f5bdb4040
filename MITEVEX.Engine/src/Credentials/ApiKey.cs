using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Credentials
{
    /// <summary>
    /// An exchange account's key as the engine holds it while the account is loaded, credentials
    /// included. CustomBalances holds a custom-balance account's balances as JSON.
    /// </summary>
    public class ApiKey
    {
        public string UniqueId { get; set; } = string.Empty;
        public ExchangeName ExchangeName { get; set; }
        public ExchangeSite Site { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string? ServerIpAddress { get; set; }
        public string Id { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public string? ThirdEntry { get; set; }
        public long UserID { get; set; }
        public string? CustomBalances { get; set; }
        public bool Valid { get; set; }
        public DateTime Created { get; set; }
        /// <summary>What an exchange reports about the key's account, by name, such as its account kind.</summary>
        public Dictionary<string, string> AdditionalInformation { get; set; } = new();

        /// <summary>
        /// The first eight characters of UniqueId, enough to tell keys apart in log names.
        /// </summary>
        public string GetAPIKeyUniqueIdSubString() => UniqueId.Length > 8 ? UniqueId[..8] : UniqueId;

        /// <summary>
        /// The key as listed, without its credentials; the exchanges' code casts a key to it.
        /// </summary>
        public static explicit operator ApiKeyDTO(ApiKey key) => key.GetApiKeyDTO();

        public ApiKeyDTO GetApiKeyDTO() => new()
        {
            UniqueId = UniqueId,
            ExchangeName = ExchangeName,
            Site = Site,
            AccountName = AccountName,
            ServerIpAddress = ServerIpAddress
        };
    }
}
