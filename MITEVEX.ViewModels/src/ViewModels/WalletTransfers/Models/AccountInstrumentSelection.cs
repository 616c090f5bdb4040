using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;

/// <summary>
/// Represents an internal mapping between an account and an instrument kind.
/// </summary>
public class AccountInstrumentSelection(ExchangeInstrumentKind instrument, string accountName)
{
    /// <summary>
    /// Gets the instrument kind.
    /// </summary>
    public ExchangeInstrumentKind Instrument { get; } = instrument;

    /// <summary>
    /// Gets the account name.
    /// </summary>
    public string AccountName { get; } = accountName;
}
