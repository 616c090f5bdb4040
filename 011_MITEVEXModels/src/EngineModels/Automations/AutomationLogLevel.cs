namespace MITEVEX.Models.EngineModels.Automations
{
    /// <summary>
    /// Values rise with severity, so level &gt;= Warn selects warnings and errors.
    /// </summary>
    public enum AutomationLogLevel
    {
        Verbose = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4
    }
}
