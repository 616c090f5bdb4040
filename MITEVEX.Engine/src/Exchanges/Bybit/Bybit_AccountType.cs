/*
 * Bybit account kinds; CONTRACT is member zero, so it is the default value.
 */
namespace MITEVEX.Engine.Exchanges.Bybit.Response;

public enum Bybit_AccountType
{
    CONTRACT,
    SPOT,
    OPTION,
    UNIFIED,
    FUND
}
