namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset field means no adjustment level.
    /// </summary>
    public enum AdjustmentLevel
    {
        None = 0,
        SubAccount = 1,
        AccountInstrument = 2,
        Position = 3,

        // Names other parts of the program give these values, and values only they use.
        NoAdjustment = None,
        NotAdjustable = None,
        ManualAdjustment = 4
    }
}
