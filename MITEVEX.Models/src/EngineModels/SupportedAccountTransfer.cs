using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A sub-account transfer route an exchange supports, and the coins it takes.
/// </summary>
public record SupportedAccountTransfer
{
    public string FromAccountName { get; set; }
    public string ToAccountName { get; set; }
    public ExchangeInstrumentKind FromExchangeInstrumentKind { get; set; }
    public ExchangeInstrumentKind ToExchangeInstrumentKind { get; set; }
    public List<string> TransferableCoins { get; set; } = new();
    public bool HasApiKeyPermissions { get; set; }
    public string? UserWarningMessage { get; set; }
}
