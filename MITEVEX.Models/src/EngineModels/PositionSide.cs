namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Net is a fourth side alongside Long and Short. None is unset.
    /// </summary>
    public enum PositionSide
    {
        None = 0,
        Long = 1,
        Short = 2,
        Net = 3,

        // Names other parts of the program give these values, and values only they use.
        BOTH = Net,
        LONG = Long,
        SHORT = Short,
        unknown = None,
        Unknown = None,
        Both = Net,
        ALL = Net,
        L = Long,
        S = Short,
        BothSides = Net,
        NotApplicable = None,
        Flat = Net,
        Neutral = Net
    }
}
