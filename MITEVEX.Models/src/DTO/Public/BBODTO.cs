/*
 * Holds one top-of-book snapshot as a record, so it compares by value and can be copied with a
 * with-expression.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// Best bid and offer of one instrument, sizes in SizeCurrencyType.
/// </summary>
public record BBODTO
{
    public int BobId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }
    public DateTime DateTimeUTC { get; set; }
    public CurrencyType SizeCurrencyType { get; set; }
    /// <summary>
    /// Each price and size may be null on its own, so one side of the book can be reported while
    /// the other is empty.
    /// </summary>
    public decimal? Bid { get; set; }
    public decimal? BidSize { get; set; }
    public decimal? Offer { get; set; }
    public decimal? OfferSize { get; set; }
}
