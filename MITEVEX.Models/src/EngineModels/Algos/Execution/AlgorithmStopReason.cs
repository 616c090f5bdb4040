/*
 * Reasons an execution algorithm stopped. Six aliases equal Manually (1), SystemSleep and
 * Hibernation equal PCWentToSleep (2), and ReconFailure, MultipleOpenPositions and
 * HaltAndSweepInvoked map onto 3, 4 and 7. A check for a stop by the user can therefore test
 * Manually alone.
 */
namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    public enum AlgorithmStopReason
    {
        None = 0,
        Manually = 1,
        PCWentToSleep = 2,
        ReconFailed = 3,
        ReduceOnlyMultiplePositions = 4,
        ReduceOnlyWithExternalOrders = 5,
        NoPositionForReduceOnly = 6,
        HaltAndSweepRemaining = 7,

        // Names other parts of the program give these values, and values only they use.
        StoppedByUserFromPresentation = Manually,
        User = Manually,
        USER = Manually,
        SystemSleep = PCWentToSleep,
        StopRequestedByUser = Manually,
        HaltAndSweepInvoked = HaltAndSweepRemaining,
        Hibernation = PCWentToSleep,
        ReconFailure = ReconFailed,
        MultipleOpenPositions = ReduceOnlyMultiplePositions,
        StoppedByManual = Manually,
        UserInitiated = Manually,
        /// <summary>
        /// Each name from here on has its own value, 8 to 16.
        /// </summary>
        SettlementReached = 8,
        ReduceOnly = 9,
        PriceOutOfLimits = 10,
        UpdatedToClose = 11,
        ReduceOnlyMaintenanceMode = 12,
        OrdersInRecon = 13,
        USER_CLOSED_RUNNING_ALGO_MARKET_REMAINDER = 14,
        StoppedByEngine = 15,
        ReduceOnlyStop = 16
    }
}
