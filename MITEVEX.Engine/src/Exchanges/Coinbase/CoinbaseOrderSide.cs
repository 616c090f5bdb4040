/*
 * Coinbase order side strings, uppercase, unlike the lowercase orderbook side strings.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseOrderSide
{
    public const string Buy         = "BUY";
    public const string Sell        = "SELL";
}
