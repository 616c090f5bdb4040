namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Covers the same prices as TriggerTypes with different numbers: Mark is 1 here and 2 there.
    /// </summary>
    public enum TriggerReferencePrice
    {
        None = 0,
        MarkPrice = 1,
        IndexPrice = 2,
        LastPrice = 3,

        // Names other parts of the program give these values, and values only they use.
        Last = LastPrice
    }
}
