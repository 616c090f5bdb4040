/*
 * Bybit order kinds; Limit is member zero, so an unset value means Limit.
 */
namespace MITEVEX.Engine.Exchanges.Bybit.Request;

public enum Bybit_Order_Type
{
    Limit,
    Market
}
