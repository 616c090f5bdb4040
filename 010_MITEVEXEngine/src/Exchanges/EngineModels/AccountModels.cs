using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Models.Private
{
    /// <summary>
    /// One account under an exchange login, with its balances.
    /// </summary>
    public class SWSubAccount : ISWSubAccount
    {
        public string AccountName { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public bool IsMainAccount { get; set; }
        public bool IsUnified { get; set; }
        public SWConcDictionary<string, SWBalance> Balances { get; set; } = new();

        public SWSubAccountDTO GetDTO() => new()
        {
            AccountName = AccountName,
            AccountId = AccountId,
            IsMainAccount = IsMainAccount,
            IsUnified = IsUnified,
            Balances = Balances.Values.Select(b => b.GetDTO()).ToList(),
        };
    }
}

namespace MITEVEX.Models.DTO.Private
{
    public record SWSubAccountDTO
    {
        public string AccountName { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public bool IsMainAccount { get; set; }
        public bool IsUnified { get; set; }
        public List<SWBalanceDTO> Balances { get; set; } = new();
    }

    /// <summary>
    /// An API key as the SubWay lists it, with whether its SWExchange is loaded. ServerIpAddress
    /// names the trading server a client-side list came from.
    /// </summary>
    public record SWExchangeDTO
    {
        public string UniqueId { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public MITEVEX.WebService.Models.ExchangeName ExchangeName { get; set; }
        public MITEVEX.WebService.Models.ExchangeSite Site { get; set; }
        public bool Initialised { get; set; }
        public string? ServerIpAddress { get; set; }

        public static SWExchangeDTO Create(ApiKeyDTO key, bool initialised) => new()
        {
            UniqueId = key.UniqueId,
            AccountName = key.AccountName,
            ExchangeName = key.ExchangeName,
            Site = key.Site,
            Initialised = initialised,
            ServerIpAddress = key.ServerIpAddress,
        };
    }

    /// <summary>
    /// One step of loading or unloading an account. ChangedExchange is null until the exchange
    /// exists; IsFatalError marks a load that ended in failure.
    /// </summary>
    public class SWExchangeLoadProgressDTO
    {
        public SWExchangeLoadProgressDTO(ApiKeyDTO apiKeyDTO, ISWExchange? changedExchange, bool isFatalError, bool isLoading)
        {
            ApiKeyDTO = apiKeyDTO;
            ChangedExchange = changedExchange;
            IsFatalError = isFatalError;
            IsLoading = isLoading;
        }

        public ApiKeyDTO ApiKeyDTO { get; }
        public ISWExchange? ChangedExchange { get; }
        public bool IsFatalError { get; }
        public bool IsLoading { get; }
    }
}
