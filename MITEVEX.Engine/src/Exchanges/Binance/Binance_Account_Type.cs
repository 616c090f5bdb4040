/*
 * Lists Binance account kinds; NONE is member zero, so an unset field reads as NONE.
 */
namespace MITEVEX.Engine.Exchanges.Binance;

public enum Binance_Account_Type
{
    NONE,
    SPOT,
    USDT_FUTURE,
    COIN_FUTURE,
    MARGIN,
    ISOLATED_MARGIN,
}
