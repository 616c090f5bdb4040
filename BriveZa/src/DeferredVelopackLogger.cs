/*
 * Collects Velopack log entries in memory until a Microsoft.Extensions.Logging logger is attached,
 * then replays them in arrival order and sends every later entry straight to that logger. One lock
 * guards both the buffer and the logger field, so an entry logged while Attach is replaying waits
 * and is written after the buffered ones.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Velopack.Logging;

namespace BriveZa;

public sealed class DeferredVelopackLogger : IVelopackLogger
{
    private readonly object _lock = new();
    private readonly List<(VelopackLogLevel Level, string Message, Exception? Exception)> _buffer = new();
    private ILogger? _logger;

    public void Attach(ILogger logger)
    {
        lock (_lock)
        {
            _logger = logger;
            // Replays inside the lock, so concurrent Log calls wait until the buffer has been
            // emptied.
            foreach (var (level, message, exception) in _buffer)
            {
                WriteToMicrosoftLogger(logger, level, message, exception);
            }

            _buffer.Clear();
        }
    }

    public void Log(VelopackLogLevel logLevel, string message, Exception? exception)
    {
        lock (_lock)
        {
            if (_logger is null)
            {
                _buffer.Add((logLevel, message, exception));
                return;
            }

            WriteToMicrosoftLogger(_logger, logLevel, message, exception);
        }
    }

    private static void WriteToMicrosoftLogger(ILogger logger, VelopackLogLevel level, string message, Exception? exception)
    {
        // Unrecognised Velopack levels fall back to Information instead of being dropped.
        var msLevel = level switch
        {
            VelopackLogLevel.Trace => LogLevel.Trace,
            VelopackLogLevel.Debug => LogLevel.Debug,
            VelopackLogLevel.Information => LogLevel.Information,
            VelopackLogLevel.Warning => LogLevel.Warning,
            VelopackLogLevel.Error => LogLevel.Error,
            VelopackLogLevel.Critical => LogLevel.Critical,
            _ => LogLevel.Information
        };

        logger.Log(msLevel, exception, "{Message}", message);
    }
}
