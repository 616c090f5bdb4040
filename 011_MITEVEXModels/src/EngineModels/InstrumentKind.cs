namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Coarser than InstrumentKindSW, which splits perps and futures into inverse, linear and
    /// quanto.
    /// </summary>
    public enum InstrumentKind
    {
        None = 0,
        Spot = 1,
        Margin = 2,
        Future = 3,
        Perp = 4,
        Option = 5
    }
}
