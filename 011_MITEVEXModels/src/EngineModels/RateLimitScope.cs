namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Bob is zero, so an unset scope falls back to Bob.
    /// </summary>
    public enum RateLimitScope
    {
        Bob = 0,
        ApiKey = 1,
        User = 2
    }
}
