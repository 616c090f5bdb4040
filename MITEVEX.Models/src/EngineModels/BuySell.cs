namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so a default-initialised value carries no side.
    /// </summary>
    public enum BuySell
    {
        None = 0,
        Buy = 1,
        Sell = 2,

        // Names other parts of the program give these values, and values only they use.
        BUY = Buy,
        SELL = Sell,
        unknown = None,
        Unknown = None
    }
}
