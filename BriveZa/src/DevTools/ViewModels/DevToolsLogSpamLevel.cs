namespace BriveZa.DevTools.ViewModels;

/// <summary>
/// The level at which the Logging dev tool's spammers write their entries.
/// </summary>
public enum DevToolsLogSpamLevel
{
    Debug,
    Info,
    Warn,
    Error
}
