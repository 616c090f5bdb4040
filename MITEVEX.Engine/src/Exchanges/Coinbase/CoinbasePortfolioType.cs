/*
 * Coinbase portfolio type strings, with UNDEFINED listed next to the concrete DEFAULT, CONSUMER
 * and INTX values.
 */
namespace MITEVEX.Engine.Exchanges.Coinbase;

public static class CoinbasePortfolioType
{
    public const string Undefined           = "UNDEFINED";
    public const string Default             = "DEFAULT";
    public const string Consumer            = "CONSUMER";
    public const string INTX                = "INTX";
}
