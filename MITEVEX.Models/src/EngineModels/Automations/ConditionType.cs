namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// SweepPrice is 3, after TimeBased, so the price conditions are not contiguous.
    /// </summary>
    public enum ConditionType
    {
        LastPrice = 0,        
        BBO = 1,
        TimeBased = 2,
        SweepPrice = 3,

        // Names other parts of the program give these values, and values only they use.
        BBOPrice = BBO,
        MovingAverageCrossOver = 4
    }
}
