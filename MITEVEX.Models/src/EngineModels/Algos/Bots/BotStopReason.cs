namespace MITEVEX.Models.EngineModels.Algos.Bots
{
    /// <summary>
    /// Values 0 to 3 match AlgorithmStopReason. 4 means Error here but ReduceOnlyMultiplePositions
    /// there.
    /// </summary>
    public enum BotStopReason
    {
        None = 0,
        Manually = 1,
        PCWentToSleep = 2,
        ReconFailed = 3,
        Error = 4,

        // Names other parts of the program give these values, and values only they use.
        UserRequest = Manually,
        User = Manually
    }
}
