namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Uniform is zero, so an unset distribution is uniform.
    /// </summary>
    public enum ScaleDistributionType
    {
        Uniform = 0,
        Exponential = 1,
    }
}
