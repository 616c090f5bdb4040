/*
 * Immutable OHLC bar for a spread series, keyed by a long time.
 */
namespace MITEVEX.TradingView;

public sealed record TradingViewSpreadCandleBar(long Time, double Open, double High, double Low, double Close);
