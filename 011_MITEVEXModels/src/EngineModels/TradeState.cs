namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Unknown is zero, so an unset trade state is neither sent nor settled.
    /// </summary>
    public enum TradeState
    {
        Unknown = 0,
        Sending = 1,
        Successful = 2,
        Failed = 3,
    }
}
