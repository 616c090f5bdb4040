namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Same members and values as TimeSliceOrderTypes. Market is zero and the default.
    /// </summary>
    public enum POVOrderTypes
    {
        Market = 0,
        Limit = 1,
        Mix = 2,

        // Names other parts of the program give these values, and values only they use.
        Taker = Market,
        Maker = Limit
    }
}
