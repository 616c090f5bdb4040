/*
 * Immutable spread-line point at one time. Any of its four series may be null.
 */
namespace MITEVEX.TradingView;

public sealed record TradingViewSpreaderLinePoint(
    long Time,
    double? SpreadBidPriceInBps,
    double? SpreadOfferPriceInBps,
    double? SpreadAtWhichToBuyTakerTaker,
    double? SpreadAtWhichToSellTakerTaker);
