/*
 * HyperLiquid request types; order is the only member, so it is also the default.
 */
namespace MITEVEX.Engine.Exchanges.HyperLiquid;

public enum HyperLiquidRequestType
{
    order
}
