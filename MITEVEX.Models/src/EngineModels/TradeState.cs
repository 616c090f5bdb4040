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

        // Names other parts of the program give these values, and values only they use.
        Rejected = Failed,
        Requested = Sending,
        Accepted = Successful,
        Success = Successful,
        Confirmed = Successful,
        PlaceOrderSucceeded = Successful,
        Completed = Successful,
        TradeIssuedWithSuccessfulAcknowledgmentFromExchange = Successful,
        successful = Successful,
        Error = Failed,
        Sent = Sending,
        ApiSuccessful = Successful,
        TradeIssuedNoConfirmationFromExchange = 4
    }
}
