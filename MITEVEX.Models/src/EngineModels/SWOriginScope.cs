namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// LocalOnly is zero and the default. No value combines both scopes.
    /// </summary>
    public enum SWOriginScope
    {
        LocalOnly = 0,
        UpstreamOnly = 1,

        // Names other parts of the program give these values, and values only they use.
        Upstream = UpstreamOnly,
        Local = LocalOnly,
        NewDelhi = 2,
        Account = 3,
        Global = 4
    }
}
