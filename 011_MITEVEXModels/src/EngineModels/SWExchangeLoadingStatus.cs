namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// PartiallyLoaded is 6, after Error, so values do not rank loading progress.
    /// </summary>
    public enum SWExchangeLoadingStatus
    {
        None = 0,
        Queued = 1,
        Initialising = 2,
        Loading = 3,
        Done = 4,
        Error = 5,
        PartiallyLoaded = 6,
    }
}
