namespace MITEVEX.Models.Enums
{
    /// <summary>
    /// Passive to Aggressive rise in value. Custom and Override sit outside that scale.
    /// </summary>
    public enum AggressionLevel
    {
        Passive = 0,
        Neutral = 1,
        Aggressive = 2,
        Custom = 3,
        Override = 4,

        // Names other parts of the program give these values, and values only they use.
        UserDefined = Custom,
        Balanced = Neutral,
        Standard = Neutral,
        Low = Passive,
        Medium = Neutral,
        High = Aggressive,
        Unknown = 5,
        FairlyCalculated = 6
    }
}
