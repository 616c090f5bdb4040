namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// BestBid is zero here but 1 in ConditionPriceType, so do not cast between them.
    /// </summary>
    public enum BBOSide
    {        
        BestBid = 0,
        BestOffer = 1,

        // Names other parts of the program give these values, and values only they use.
        Bid = BestBid,
        Ask = BestOffer
    }
}
