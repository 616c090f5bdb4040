using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.Engine.Components.Orderbooks;

/// <summary>
/// Builds the book of a spread between two instruments. Buying the spread buys the contra leg at
/// its offers and sells the anchor leg at its bids; selling it is the mirror. Each level pairs the
/// depth the two books have in common, so its size can be traded on both legs at once. The spread
/// price is the contra price less the anchor price times the anchor's multiplier, in the quote
/// currency and in basis points of the anchor side. Sizes are notional in the quote currency,
/// which the bot takes as its own currency.
/// </summary>
public static class SpreadOrderbookCalculator
{
    public static string BuildSpreadSymbolExchange(string anchorExchange, string anchorSymbol, string contraExchange, string contraSymbol)
        => $"{anchorExchange}:{anchorSymbol}/{contraExchange}:{contraSymbol}";

    /// <summary>
    /// Levels are added until their cumulative size reaches the maximum clip (when it is above
    /// zero) or there are maxLevels of them.
    /// </summary>
    public static SpreadOrderbookSnapshot CalculateSpreadOrderBookSnapshot(OrderBookSnapshot anchor, decimal anchorMultiplier, OrderBookSnapshot contra, Guid botGuid, decimal maxClipQuantityUserCurrency, decimal maxLevels)
    {
        var snapshot = new SpreadOrderbookSnapshot
        {
            BotGuid = botGuid,
            ExchangeName = contra.ExchangeName,
            ExchangeSite = contra.ExchangeSite,
            SymbolSW = BuildSpreadSymbolExchange(anchor.ExchangeName.ToString(), anchor.SymbolSW, contra.ExchangeName.ToString(), contra.SymbolSW),
            DateTimeUTC = anchor.DateTimeUTC > contra.DateTimeUTC ? anchor.DateTimeUTC : contra.DateTimeUTC,
            CurrencyType = CurrencyType.QuoteCurrency,
        };
        snapshot.AscendingOrderedOffers = Pair(contra.Offers, contra.CurrencyType, anchor.Bids, anchor.CurrencyType, anchorMultiplier, maxClipQuantityUserCurrency, maxLevels, isOffer: true);
        snapshot.DescendingOrderedBids = Pair(contra.Bids, contra.CurrencyType, anchor.Offers, anchor.CurrencyType, anchorMultiplier, maxClipQuantityUserCurrency, maxLevels, isOffer: false);
        snapshot.Offers = snapshot.AscendingOrderedOffers.Select(e => new OrderBookEntry { Price = e.SpreadPriceInQuoteCurrency, Size = e.SizeInUserCurrency }).ToList();
        snapshot.Bids = snapshot.DescendingOrderedBids.Select(e => new OrderBookEntry { Price = e.SpreadPriceInQuoteCurrency, Size = e.SizeInUserCurrency }).ToList();
        snapshot.NonNullOffers = snapshot.Offers.Count;
        snapshot.NonNullBids = snapshot.Bids.Count;
        snapshot.OrderBookSize = Math.Max(snapshot.Offers.Count, snapshot.Bids.Count);
        return snapshot;
    }

    private static List<SpreadOrderbookEntry> Pair(List<OrderBookEntry> contraLevels, CurrencyType contraCurrency, List<OrderBookEntry> anchorLevels, CurrencyType anchorCurrency,
        decimal anchorMultiplier, decimal maxClip, decimal maxLevels, bool isOffer)
    {
        var entries = new List<SpreadOrderbookEntry>();
        var contra = Notionals(contraLevels, contraCurrency);
        var anchor = Notionals(anchorLevels, anchorCurrency);
        int c = 0, a = 0;
        decimal contraLeft = contra.FirstOrDefault().Notional, anchorLeft = anchor.FirstOrDefault().Notional, cumulative = 0, cumulativeSpread = 0;
        while (c < contra.Count && a < anchor.Count && entries.Count < maxLevels && (maxClip <= 0 || cumulative < maxClip))
        {
            var size = Math.Min(contraLeft, anchorLeft);
            var anchorPrice = anchor[a].Price * anchorMultiplier;
            var spread = contra[c].Price - anchorPrice;
            cumulative += size;
            cumulativeSpread += spread * size;
            var averageSpread = cumulativeSpread / cumulative;
            entries.Add(new SpreadOrderbookEntry
            {
                SpreadPriceInQuoteCurrency = spread,
                SpreadPriceInBps = anchorPrice == 0 ? 0 : spread / anchorPrice * 10000,
                SizeInUserCurrency = size,
                CumulativeSizeInUserCurrency = cumulative,
                AvgSpreadPriceInQuoteCurrency = averageSpread,
                AvgSpreadPriceInBps = anchorPrice == 0 ? 0 : averageSpread / anchorPrice * 10000,
                Buy = new ProposedTrade { Price = isOffer ? contra[c].Price : anchor[a].Price, SizeInUserCurrency = size },
                Sell = new ProposedTrade { Price = isOffer ? anchor[a].Price : contra[c].Price, SizeInUserCurrency = size },
            });
            contraLeft -= size;
            anchorLeft -= size;
            if (contraLeft <= 0 && ++c < contra.Count)
            {
                contraLeft = contra[c].Notional;
            }
            if (anchorLeft <= 0 && ++a < anchor.Count)
            {
                anchorLeft = anchor[a].Notional;
            }
        }
        return entries;
    }

    private static List<(decimal Price, decimal Notional)> Notionals(List<OrderBookEntry> levels, CurrencyType currencyType)
        => levels.Where(l => l.Price is decimal && l.Size > 0)
            .Select(l => (l.Price!.Value, currencyType == CurrencyType.QuoteCurrency ? l.Size : l.Size * l.Price!.Value)).ToList();
}
