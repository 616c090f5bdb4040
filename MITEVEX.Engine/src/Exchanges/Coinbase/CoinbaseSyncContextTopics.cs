/*
 * Rate-limit topic keys for Coinbase: order management, other private calls and shared public
 * calls each get their own key.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseSyncContextTopics
{
    public const string PrivateRateLimitTopicForOrderManagement = "coinbase-Manage-Orders";
    public const string PrivateRateLimitTopic = "coinbase-private";
    public const string SharedRateLimitTopic = "coinbase-public";
}
