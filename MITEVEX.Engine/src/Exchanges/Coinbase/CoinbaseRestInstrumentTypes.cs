/*
 * Coinbase REST product type strings for futures and spot.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbaseRestInstrumentTypes
{
    public const string Future   = "FUTURE";
    public const string Spot     = "SPOT";
}
