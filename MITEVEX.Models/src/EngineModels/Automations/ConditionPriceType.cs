namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// BestBid and BestOffer are each one higher than in BBOSide.
    /// </summary>
    public enum ConditionPriceType
    {
        LastPrice = 0,
        BestBid = 1,
        BestOffer = 2,

        // Names other parts of the program give these values, and values only they use.
        BestAsk = BestOffer
    }
}
