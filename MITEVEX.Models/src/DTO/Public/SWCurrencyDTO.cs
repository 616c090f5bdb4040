
namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// A currency as a bob lists it, under its program and exchange names.
/// </summary>
public record SWCurrencyDTO
{
    public int BobId { get; set; }
    public string CurrencySW { get; set; }
    public string CurrencyExchange { get; set; }
}
