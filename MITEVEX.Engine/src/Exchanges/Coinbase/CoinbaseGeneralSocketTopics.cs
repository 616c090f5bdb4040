/*
 * Coinbase heartbeat channel name; CoinbaseResponseSocketTopics holds the same string.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseGeneralSocketTopics
{
    public const string Heartbeats  = "heartbeats";
}
