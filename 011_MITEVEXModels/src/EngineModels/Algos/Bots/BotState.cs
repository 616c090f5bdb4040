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
        FinishedRunning = 5
    }
}
