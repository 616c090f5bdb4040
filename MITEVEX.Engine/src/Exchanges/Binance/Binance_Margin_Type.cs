/*
 * Names Binance margin modes; an unset field defaults to NONE, member zero.
 */
namespace MITEVEX.Engine.Exchanges.Binance;

public enum Binance_Margin_Type
{
    NONE,
    ISOLATED,
    CROSSED
}
