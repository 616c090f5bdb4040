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

        // Names other parts of the program give these values, and values only they use.
        OK = Done,
        NotLoaded = None,
        Progress = Loading,
        Loaded = Done,
        Connecting = Loading,
        LoadingInstrument = Loading,
        Initial = None,
        LoadComplete = Done,
        Failed = Error,
        Completed = Done,
        LoadedSuccesfully = Done,
        Ready = Done,
        Unloaded = None,
        HasError = Error,
        ConnectionError = Error,
        Processing = Loading,
        LoadingInstruments = Loading,
        Unset = None,
        QueuedForConnection = Queued,
        READY = Done,
        Initializing = Initialising,
        Online = Done,
        InstrumentLoadingFailed = 7,
        // Loaded with the key's details: the sub-account transfer dialog reads it where the rest of the program reads Done.
        KeysInfoLoaded = Done,
        TimedOut = 9,
        ProcessCreationError = 10,
        Disconnected = 11,
        Refreshing = 12,
        BeingCreated = 13,
        ApiVerificationFailed = 14,
        Validating = 15,
        WaitingOnUserTrust = 16
    }
}
