/*
 * Coinbase time-in-force strings; short constant names map to long values, for example GTC holds
 * GOOD_UNTIL_CANCELLED.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseTimeInForce
{
    public const string FOK           = "FILL_OR_KILL";
    public const string GTD           = "GOOD_UNTIL_DATE_TIME";
    public const string GTC           = "GOOD_UNTIL_CANCELLED";
    public const string IOC           = "IMMEDIATE_OR_CANCEL";
    public const string Unknown       = "UNKNOWN_TIME_IN_FORCE";
}
