/*
 * Channel and event-type strings read from incoming Coinbase socket messages. Several constants
 * share a value: OrderbookDelta and Update are both update, and OrderbookSubscription equals the
 * level2 request channel. For that reason, a C# switch cannot use two such constants as separate
 * case labels.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseResponseSocketTopics
{
    public const string Error                   = "error";
    public const string LastMatch               = "last_match";
    public const string OrderbookDelta          = "update";
    public const string OrderbookSubscription   = "level2";
    public const string OrderbookUpdateMessage  = "l2_data";
    public const string Snapshot                = "snapshot";
    public const string Ticker                  = "ticker";
    public const string Trades                  = "market_trades";
    public const string Candles                 = "candles";
    public const string Heartbeats              = "heartbeats";
    public const string Subscriptions           = "subscriptions";
    public const string Update                  = "update";
    public const string UserOrders              = "user";
}
