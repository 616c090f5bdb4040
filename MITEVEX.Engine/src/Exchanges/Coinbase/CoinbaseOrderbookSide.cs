/*
 * Lowercase Coinbase orderbook side strings; the ask side is called offer.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseOrderbookSide
{
    public const string Bid      = "bid";
    public const string Offer    = "offer";
}
