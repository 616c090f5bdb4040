namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Numeric order is not lifecycle order: Untriggered (5) comes after Filled (4).
    /// </summary>
    public enum OrderState
    {
        Unknown = 0,
        Received = 1,
        Open = 2,
        PartFilled = 3,
        Filled = 4,
        Untriggered = 5,
        Rejected = 6,
        Cancelling = 7,
        Cancelled = 8,
        Closed = 9,
    }
}
