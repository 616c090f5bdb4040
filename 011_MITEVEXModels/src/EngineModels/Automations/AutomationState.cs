namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// Numbers do not follow the lifecycle: Expired, ForcedComplete and Completed come first, and
    /// Monitoring comes near the end.
    /// </summary>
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
        WaitingForRepetitionTimeToLapse = 10
    }
}
