using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// One level of an order book. Price is null in the unused slots of a fixed-depth book.
/// </summary>
public record OrderBookEntry
{
    public decimal? Price { get; set; }
    public decimal Size { get; set; }
}
