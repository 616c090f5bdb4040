namespace MITEVEX.Models.EngineModels.Algos.Bots
{
    /// <summary>
    /// Running is 3 here but 2 in AlgorithmState, because Monitoring takes 2.
    /// </summary>
    public enum BotState
    {
        None = 0,
        Ready = 1,
        Monitoring = 2,
        Running = 3,
        Stopped = 4,
        FinishedRunning = 5,

        // Names other parts of the program give these values, and values only they use.
        Finished = FinishedRunning,
        Uninitiated = None,
        Running_I = Running,
        // A created bot that has not started monitoring: the engine's bots set Initiated, the API
        // reads AssetsNotAssigned and the view models read Ready.
        AssetsNotAssigned = Ready,
        Initiated = Ready,
        Error = 7
    }
}
