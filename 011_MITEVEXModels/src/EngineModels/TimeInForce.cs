namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Unknown is zero, so an unset value names no time-in-force.
    /// </summary>
    public enum TimeInForce
    {
        Unknown = 0,
        FOK = 1, // fill or kill
        IOC = 2, // immediate or cancel
        GTC = 3, // good till cancel
        GTD = 4, // good till date
    }
}
