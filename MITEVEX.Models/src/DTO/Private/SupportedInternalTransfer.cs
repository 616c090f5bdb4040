using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A wallet-to-wallet transfer route an account supports, and the coins it takes.
/// </summary>
public record SupportedInternalTransfer
{
    public ExchangeInstrumentKind FromExchangeInstrumentKind { get; set; }
    public ExchangeInstrumentKind ToExchangeInstrumentKind { get; set; }
    public List<string> TransferableCoins { get; set; } = new();
    public bool HasApiKeyPermissions { get; set; }
    public string? UserWarningMessage { get; set; }
}
