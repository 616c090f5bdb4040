namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// Both operators include equality, so a price exactly at target satisfies either one.
    /// </summary>
    public enum PriceBasedConditionOperators
    {
        LessThanOrEqualToTargetPrice = 0,
        GreaterThanOrEqualToTargetPrice = 1,

        // Names other parts of the program give these values, and values only they use.
        GreaterThan = GreaterThanOrEqualToTargetPrice,
        LessThan = LessThanOrEqualToTargetPrice
    }
}
