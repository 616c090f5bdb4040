/*
 * Public Coinbase channel names for subscribe requests; Level2Batch holds the plain level2 channel
 * name.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbasePublicRequestSocketTopics
{
    public const string Level2Batch             = "level2";
    public const string Trades                  = "market_trades";
    public const string Ticker                  = "ticker";
    public const string Candles                 = "candles";
}
