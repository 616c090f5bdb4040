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
        Override = 4
    }
}
