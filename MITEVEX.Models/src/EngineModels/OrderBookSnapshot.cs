using MITEVEX.Models.DTO.Public;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// An order book at one moment: bids best (highest) first, offers best (lowest) first, sizes in
/// CurrencyType.
/// </summary>
public class OrderBookSnapshot
{
    public int BobId { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }
    public CurrencyType CurrencyType { get; set; }
    public int OrderBookSize { get; set; }
    public DateTime DateTimeUTC { get; set; }
    public List<OrderBookEntry> Bids { get; set; } = new();
    public List<OrderBookEntry> Offers { get; set; } = new();
    public int NonNullBids { get; set; }
    public int NonNullOffers { get; set; }

    /// <summary>
    /// Best bid and offer; null when neither side has a priced level.
    /// </summary>
    public BBODTO? GetBBO()
    {
        var bid = Bids.FirstOrDefault(b => b.Price.HasValue);
        var offer = Offers.FirstOrDefault(o => o.Price.HasValue);
        if (bid == null && offer == null)
            return null;
        return new BBODTO
        {
            BobId = BobId,
            ExchangeName = ExchangeName,
            SymbolSW = SymbolSW,
            SymbolExchange = SymbolExchange,
            DateTimeUTC = DateTimeUTC,
            SizeCurrencyType = CurrencyType,
            Bid = bid?.Price,
            BidSize = bid?.Size,
            Offer = offer?.Price,
            OfferSize = offer?.Size,
        };
    }

    /// <summary>
    /// Sweeps the book for a signed quantity: a positive (buy) quantity takes offers, a negative
    /// (sell) one takes bids, best price first, until the quantity is filled or the side runs out.
    /// </summary>
    public EstimatedMarketFill EstimateMarketFill(decimal quantity)
    {
        var levels = quantity >= 0 ? Offers : Bids;
        decimal remaining = Math.Abs(quantity);
        decimal filled = 0m;
        decimal cost = 0m;
        decimal? bestPrice = null;
        foreach (var level in levels)
        {
            if (remaining <= 0)
                break;
            if (level.Price is not decimal price || level.Size <= 0)
                continue;
            bestPrice ??= price;
            decimal take = Math.Min(remaining, level.Size);
            filled += take;
            cost += take * price;
            remaining -= take;
        }
        return new EstimatedMarketFill
        {
            AveragePrice = filled == 0 ? null : cost / filled,
            FilledSize = quantity >= 0 ? filled : -filled,
            Slippage = filled == 0 || bestPrice is not decimal best || best == 0 ? null : Math.Abs(cost / filled - best) / best,
        };
    }
}
