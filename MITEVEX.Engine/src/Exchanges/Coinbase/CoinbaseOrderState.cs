/*
 * Coinbase order status strings. The Cancelling constant holds CANCEL_QUEUED, so comparisons must
 * use the constant, not text built from its name.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseOrderState
{
    public const string Pending     = "PENDING";
    public const string Queued      = "QUEUED";
    public const string Cancelling  = "CANCEL_QUEUED";
    public const string Cancelled   = "CANCELLED";
    public const string Expired     = "EXPIRED";
    public const string Failed      = "FAILED";
    public const string Filled      = "FILLED";
    public const string Open        = "OPEN";
}
