namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Uniform is zero, so an unset distribution is uniform.
    /// </summary>
    public enum ScaleDistributionType
    {
        Uniform = 0,
        Exponential = 1,

        // Names other parts of the program give these values, and values only they use.
        Linear = Uniform
    }
}
