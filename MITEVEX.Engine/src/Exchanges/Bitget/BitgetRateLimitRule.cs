/*
 * Tells Bitget rate limits counted per IP address apart from those counted per user ID.
 */
namespace MITEVEX.Engine.Exchanges.Bitget;

public enum BitgetRateLimitRule
{
    IP,
    UserID
}
