namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Values 0 to 3 match BotStopReason. From 4 onward the reasons are algorithm-specific.
    /// </summary>
    public enum AlgorithmStopReason
    {
        None = 0,
        Manually = 1,
        PCWentToSleep = 2,
        ReconFailed = 3,
        ReduceOnlyMultiplePositions = 4,
        ReduceOnlyWithExternalOrders = 5,
        NoPositionForReduceOnly = 6,
        HaltAndSweepRemaining = 7
    }
}
