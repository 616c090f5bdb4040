/*
 * Checks that messages logged to DeferredVelopackLogger before Attach reach the attached ILogger
 * in the order they were logged, and that later messages go to it at once.
 */
using Microsoft.Extensions.Logging;
using Velopack.Logging;

namespace BriveZa.Tests;

public class VelopackLoggingTests
{
    [Fact]
    public void Updater_messages_from_before_the_services_reach_the_app_logger_in_order_then_pass_straight_through()
    {
        // As Program does: Velopack logs into the deferred logger before the app logger exists.
        var deferred = new DeferredVelopackLogger();
        // Two entries at different levels are held back, so the test can see that both their order
        // and their levels survive.
        deferred.Log(VelopackLogLevel.Information, "checking {feed}", null);
        deferred.Log(VelopackLogLevel.Error, "no feed", null);

        var logger = new RecordingLogger();
        deferred.Attach(logger);
        deferred.Log(VelopackLogLevel.Warning, "late", null);

        // The expected list also checks how each VelopackLogLevel maps to a LogLevel, for example
        // Warning to Warning.
        Assert.Equal([(LogLevel.Information, "checking {feed}"), (LogLevel.Error, "no feed"), (LogLevel.Warning, "late")], logger.Entries);
    }

    private sealed class RecordingLogger : ILogger
    {
        public List<(LogLevel, string)> Entries { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        /// <summary>
        /// Stores the formatter's text, so "checking {feed}" is compared as the string that was
        /// logged.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Entries.Add((logLevel, formatter(state, exception)));
    }
}
