namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Error and Disrupted come after FinishedRunning, so a higher value is not a later state.
    /// </summary>
    public enum AlgorithmState
    {
        None = 0,
        Ready = 1,
        Running = 2,
        Stopped = 3,
        FinishedRunning = 4,
        Error = 5,
        Disrupted = 6,
    }
}
