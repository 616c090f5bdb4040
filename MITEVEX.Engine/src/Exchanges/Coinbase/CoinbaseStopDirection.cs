/*
 * Coinbase stop direction strings, holding the full prefixed form.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseStopDirection
{
    public const string Down    = "STOP_DIRECTION_STOP_DOWN";
    public const string Up      = "STOP_DIRECTION_STOP_UP";
}
