/*
 * Holds the relative paths of Bybit v5 public market-data endpoints, plus server time and system
 * status. The paths carry no query string, so the caller must add any parameter, such as a symbol.
 */
namespace MITEVEX.Engine.Exchanges.Bybit;

public static class BybitPublicEndpoints
{
    public const string GetServerTime = "/v5/market/time";
    public const string GetSystemStatus = "/v5/system/status";
    public const string GetInstrumentInfo = "/v5/market/instruments-info";
    public const string GetTickerInfo = "/v5/market/tickers";
    public const string GetOrderBook = "/v5/market/orderbook";
    public const string GetRecentTrade = "/v5/market/recent-trade";
    public const string GetKlines = "/v5/market/kline";
    public const string GetFundingRateHistory = "/v5/market/funding/history";
}
