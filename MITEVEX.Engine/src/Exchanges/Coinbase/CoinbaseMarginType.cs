/*
 * Coinbase margin type strings, in the uppercase form the exchange text uses.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseMarginType
{
    public const string Cross       = "CROSS";
    public const string Isolated    = "ISOLATED";
}
