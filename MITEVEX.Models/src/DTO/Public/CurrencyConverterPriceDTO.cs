
namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// The price the currency converter uses for one pair.
/// </summary>
public record CurrencyConverterPriceDTO
{
    public int BobId { get; set; }
    public string SymbolSW { get; set; }
    public string BaseCurrency { get; set; }
    public string QuoteCurrency { get; set; }
    public decimal? LastPrice { get; set; }
    public decimal? BaseCurrency24HrVolume { get; set; }
}
