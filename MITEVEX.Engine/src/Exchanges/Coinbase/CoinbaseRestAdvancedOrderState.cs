/*
 * Trigger-status strings for Coinbase stop orders from REST; each constant name is shorter than
 * the value it holds.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseRestAdvancedOrderState
{
    public const string Invalid     = "INVALID_ORDER_TYPE";
    public const string Pending     = "STOP_PENDING";
    public const string Triggered   = "STOP_TRIGGERED";
    public const string Unknown     = "UNKNOWN_TRIGGER_STATUS";
}
