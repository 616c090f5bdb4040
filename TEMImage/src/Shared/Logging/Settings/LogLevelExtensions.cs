/*
 * Maps each LogLevelEnum value to the NLog level of the same name.
 */
using NLog;

namespace TEMImage.Shared.Logging.Settings;

public static class LogLevelExtensions
{
    public static LogLevel ToNLogLevel(this LogLevelEnum logLevel)
    {
        return LogLevel.FromString(logLevel.ToString());
    }
}
