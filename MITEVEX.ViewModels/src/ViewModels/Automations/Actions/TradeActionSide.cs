/*
 * Trade side for an action: all buy, all sell, or reverse.
 */
namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;

public enum TradeActionSide
{
    AllBuy,
    AllSell,
    Reverse
}
