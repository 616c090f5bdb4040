namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// BestBid is zero here but 1 in ConditionPriceType, so do not cast between them.
    /// </summary>
    public enum BBOSide
    {        
        BestBid = 0,
        BestOffer = 1,
    }
}
