/*
 * Channel names sent when subscribing the private Coinbase socket: user orders and subscriptions.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbasePrivateRequestSocketTopics
{
    public const string UserOrders              = "user";
    public const string Subscriptions           = "subscriptions";
}
