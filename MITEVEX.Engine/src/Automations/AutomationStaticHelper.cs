using System;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.Logging;

namespace MITEVEX.Engine.Automations;
internal static class AutomationStaticHelper
{
    /// <summary>
    /// Maps an automation log level to the minimum logger severity it lets through; less detailed
    /// settings map to higher severities, so fewer entries pass.
    /// </summary>
    public static LoggerLevel GetLoggerLevel(this AutomationLogLevel automationLogLevel)
    {
        switch (automationLogLevel)
        {
            case AutomationLogLevel.None:
            case AutomationLogLevel.Verbose:
                // If you set Verbose to log to file, it doesn't make sense to not log chatty actions, otherwise there is no point!
                return LoggerLevel.Debug;
            case AutomationLogLevel.Debug:
                return LoggerLevel.Debug;
            case AutomationLogLevel.Minimal:
            case AutomationLogLevel.Info:
                return LoggerLevel.Information;
            case AutomationLogLevel.Warn:
            case AutomationLogLevel.Standard:
                return LoggerLevel.Warning;
            case AutomationLogLevel.Critical:
                return LoggerLevel.Error;
            // Also reached by integers cast to the enum that match no named member.
            default:
                throw new Exception($"Unknown AutomationLogLevel: {automationLogLevel}"); // If we forget to update this method after adding a new enum, better to produce a proper exception
        }
    }
}
