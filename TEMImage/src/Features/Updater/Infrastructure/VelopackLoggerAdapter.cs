/*
 * Passes Velopack's log calls on to an ILogger, mapping each Velopack level to the LogLevel of the
 * same name and any other value to LogLevel.None.
 */
namespace TEMImage.Features.Updater.Infrastructure;

using Microsoft.Extensions.Logging;
using Velopack.Logging;

/// <summary>
/// Forwards Velopack loggings to the app's ILogger.
/// </summary>
public class VelopackLoggerAdapter : IVelopackLogger
{
    private ILogger _logger;
    public VelopackLoggerAdapter(ILogger logger)
    {
        _logger = logger;
    }
    public void Log(VelopackLogLevel logLevel, string message, Exception? exception)
    {
        LogLevel level = logLevel switch
        {
            VelopackLogLevel.Trace => LogLevel.Trace,
            VelopackLogLevel.Debug => LogLevel.Debug,
            VelopackLogLevel.Information => LogLevel.Information,
            VelopackLogLevel.Warning => LogLevel.Warning,
            VelopackLogLevel.Error => LogLevel.Error,
            VelopackLogLevel.Critical => LogLevel.Critical,
            _ => LogLevel.None
        };

        // The message goes in as a template argument, not as the template itself, so braces in
        // Velopack's text are not read as placeholders.
        _logger.Log(level, exception, "Velopack: {ErrorMessage}", message);
    }
}
