/*
 * Coinbase failure reason string for a failure of unknown cause.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseFailureCode
{
    public const string Unkown                                          = "UNKNOWN_FAILURE_REASON";
}
