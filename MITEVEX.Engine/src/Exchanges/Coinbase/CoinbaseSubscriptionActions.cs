/*
 * Lowercase action strings for Coinbase socket subscribe and unsubscribe messages.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseSubscriptionActions
{
    public const string Subscribe    = "subscribe";
    public const string Unsubscribe  = "unsubscribe";
}
