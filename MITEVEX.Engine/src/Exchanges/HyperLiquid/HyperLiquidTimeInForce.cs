/*
 * HyperLiquid time-in-force values; Alo is zero and so the default.
 */
namespace MITEVEX.Engine.Exchanges.HyperLiquid;

public enum HyperLiquidTimeInForce
{
    Alo, 
    Ioc,
    Gtc
}
