/*
 * Order placement kinds; Unknown is -1, so an unset field (0) reads as Market.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum SWPlaceOrderType
    {
        Unknown = -1,
        Market = 0,
        Limit = 1,
        MaxSlippageLimitIOC = 2,
        BacktestingLimit = 3,
        BackTestingMarket = 4,
    }
}
