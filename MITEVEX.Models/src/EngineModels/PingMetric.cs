namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset metric selects none of the three.
    /// </summary>
    public enum PingMetric
    {
        None = 0,
        UPnL = 1,
        NAV = 2,
        ClosestToLiq = 3,

        // Names other parts of the program give these values, and values only they use.
        Price = 4
    }
}
