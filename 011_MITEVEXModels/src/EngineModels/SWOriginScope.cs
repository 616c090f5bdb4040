namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// LocalOnly is zero and the default. No value combines both scopes.
    /// </summary>
    public enum SWOriginScope
    {
        LocalOnly = 0,
        UpstreamOnly = 1
    }
}
