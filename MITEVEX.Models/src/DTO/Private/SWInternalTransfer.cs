using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A transfer between two wallets (instrument kinds) of one account.
/// </summary>
public class SWInternalTransfer
{
    public ExchangeInstrumentKind FromExchangeInstrumentKind { get; set; }
    public ExchangeInstrumentKind ToExchangeInstrumentKind { get; set; }
    public string CurrencySW { get; set; }
    public decimal Amount { get; set; }
}
