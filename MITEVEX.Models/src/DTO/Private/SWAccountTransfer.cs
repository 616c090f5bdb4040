using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Private;

/// <summary>
/// A transfer between two sub-accounts of one exchange.
/// </summary>
public class SWAccountTransfer
{
    public string FromAccountName { get; set; }
    public string ToAccountName { get; set; }
    public ExchangeInstrumentKind FromExchangeInstrumentKind { get; set; }
    public ExchangeInstrumentKind ToExchangeInstrumentKind { get; set; }
    public string CurrencySW { get; set; }
    public decimal Amount { get; set; }
}
