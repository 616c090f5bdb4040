namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Warning is zero, so an unset feedback type reads as a warning.
    /// </summary>
    public enum ValidationFeedbackType
    {
        Warning = 0,
        Error = 1,
        SystemRequirement = 2,
        NotSupported = 3
    }
}
