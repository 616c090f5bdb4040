/*
 * Lighter transaction type codes with explicit values. The numbering has gaps, so the values must
 * not be renumbered or assumed to be contiguous.
 */
namespace MITEVEX.Engine.Exchanges.Lighter;
internal enum LighterTxType
{
    ChangePubKey = 8,
    CreateSubAccount = 9,
    CreatePublicPool = 10,
    UpdatePublicPool = 11,
    Transfer = 12,
    Withdraw = 13,
    CreateOrder = 14,
    CancelOrder = 15,
    CancelAllOrders = 16,
    ModifyOrder = 17,
    MintShares = 18,
    BurnShares = 19,
    UpdateLeverage = 20,
    CreateGroupedOrders = 28,
    UpdateMargin = 29,
    L1BurnShares = 30
}
