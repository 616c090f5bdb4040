namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// StopLimit (10) sits apart from the other stop types, so values are not grouped by kind.
    /// </summary>
    public enum OrderType
    {
        Unknown = 0,
        Market = 1,
        Limit = 2,
        Trigger = 3,
        StopLossLimit = 4,
        StopLossMarket = 5,
        TakeProfitLimit = 6,
        TakeProfitMarket = 7,
        TrailingStop = 8,
        OneCancelsOther = 9,
        StopLimit = 10,

        // Names other parts of the program give these values, and values only they use.
        MARKET = Market,
        LIMIT = Limit,
        unknown = Unknown,
        StopMarket = StopLossMarket,
        EntryIfTouchedMarket = 11,
        EntryIfTouchedLimit = 12,
        TpSlOrder = 13
    }
}
