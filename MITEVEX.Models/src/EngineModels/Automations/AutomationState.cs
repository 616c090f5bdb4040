/*
 * States of an automation. Finished equals Completed (3), and Running, Executing and InProgress
 * all equal Monitoring (9), so they are not separate states. Unknown (0) is the default of an
 * unset field.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
    public enum AutomationState
    {
        Unknown = 0,
        Expired = 1,
        ForcedComplete = 2,
        Completed = 3,
        ActionsNotReady = 4,
        Disabled = 5,
        NoConditions = 6,
        ConditionsNotInitialized = 7,
        ConditionsInitializedButNotMonitoring = 8,
        Monitoring = 9,
        WaitingForRepetitionTimeToLapse = 10,

        // Names other parts of the program give these values, and values only they use.
        Finished = Completed,
        Running = Monitoring,
        Executing = Monitoring,
        /// <summary>
        /// 11 has no name; the remaining values run from 12 to 30.
        /// </summary>
        StartRequested = 12,
        Started = 13,
        Ready = 14,
        UnprocessedFireEvent = 15,
        Paused = 16,
        ActionsFailed = 17,
        Faulted = 18,
        AttackFailed = 19,
        ScaleInFailed = 20,
        SellFailed = 21,
        StartFailed = 22,
        StopFailed = 23,
        Terminated = 24,
        Cancelling = 25,
        Finalizing = 26,
        ProfitTarget = 27,
        Trailing = 28,
        Error = 29,
        InProgress = Monitoring,
        Loading = 30
    }
}
