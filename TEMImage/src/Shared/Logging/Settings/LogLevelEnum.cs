namespace TEMImage.Shared.Logging.Settings;

/// <summary>Log levels offered in the settings; each name is an NLog level name.</summary>
public enum LogLevelEnum
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal,
    Off,
}
