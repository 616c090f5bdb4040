namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Cancel is 3 here but 0 in TradeConfirmationKind, so do not cast between them.
    /// </summary>
    public enum TradeType
    {
        Unknown = 0,
        Place = 1,
        Amend = 2,
        Cancel = 3,

        // Names other parts of the program give these values, and values only they use.
        Position_Instant_Singular = 4,
        Position_Instant_Bundled = 5,
        Concentric = 6
    }
}
