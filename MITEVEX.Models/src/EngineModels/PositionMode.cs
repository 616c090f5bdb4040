namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset mode is neither one-way nor hedge.
    /// </summary>
    public enum PositionMode
    {
        None = 0,
        Oneway = 1,
        Hedge = 2,

        // Names other parts of the program give these values, and values only they use.
        HedgeMode = Hedge,
        Net = Oneway,
        LongShort = Hedge,
        NetPosition = Oneway,
        OneWay = Oneway,
        Hedged = Hedge,
        OneWayMode = Oneway,
        Unknown = None
    }
}
