namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// NeededAccountLoadError is 4, after AlgoNotInReadyState, so account reasons are not
    /// contiguous.
    /// </summary>
    public enum AutomationNotReadyReason
    {
        None = 0,
        NeededAccountNotLoaded = 1,
        NeededAccountLoading = 2,
        AlgoNotInReadyState = 3,
        NeededAccountLoadError = 4,

        // Names other parts of the program give these values, and values only they use.
        NecessaryAccountNotLoaded = NeededAccountNotLoaded,
        AccountsAreLoading = NeededAccountLoading,
        AccountInfoError = NeededAccountLoadError,
        AccountInfoNotLoaded = NeededAccountNotLoaded,
        KeyFileLocked = 5,
        PausedByUser = 6,
        ExchangeNotFound = 7
    }
}
