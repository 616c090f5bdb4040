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
        Error = 4,

        // Names other parts of the program give these values, and values only they use.
        Critical = Error,
        Warning = Warn,
        Information = Info,
        None = 5,
        Minimal = 6,
        Standard = 7
    }
}
