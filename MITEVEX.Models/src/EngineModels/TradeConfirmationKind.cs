/*
 * Trade actions a confirmation can be about; Cancel is 0, so an unset value reads as Cancel.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum TradeConfirmationKind
    {
        Cancel = 0,
        Place = 1,
        QuickTrade = 2,
        MarketClose = 3,
        Amend = 4,
        AlgoClose = 5,
    }
}
