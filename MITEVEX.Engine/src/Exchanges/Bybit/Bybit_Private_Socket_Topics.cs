/*
 * Private Bybit socket topics; the lowercase names are exactly what ToString yields.
 */
namespace MITEVEX.Engine.Exchanges.Bybit;

public enum Bybit_Private_Socket_Topics
{
    wallet,
    position,
    order,
    execution
}
