namespace MITEVEX.Models.Logging;

/// <summary>
/// Log and feedback severity, lowest first. Other names of the same levels are aliases.
/// </summary>
public enum LoggerLevel
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Success = 3,
    Warning = 4,
    Error = 5,
    Information = Info,
    Flow = Info,
    Warn = Warning,
    WARNING = Warning,
    ERROR = Error,
}
