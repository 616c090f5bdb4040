namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset margin mode names neither cross nor isolated.
    /// </summary>
    public enum MarginMode
    {
        None = 0,
        Cross = 1,
        Isolated = 2,

        // Names other parts of the program give these values, and values only they use.
        NotDefined = None,
        Undetermined = None,
        Unknown = None,
        CROSS = Cross
    }
}
