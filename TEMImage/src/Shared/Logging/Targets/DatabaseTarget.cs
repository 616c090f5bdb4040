/*
 * An NLog target, registered as CustomDatabase, that stores log events as LogTable rows through
 * the injected table connection. A single event is inserted inside a synchronous transaction. A
 * batch goes into one asynchronous transaction that is waited on, and each event's own insert
 * failure is passed to that event's continuation. Failures are reported to NLog's internal logger
 * instead of being thrown, and without a connection every write only logs a warning.
 */
using NLog;
using NLog.Common;
using NLog.Layouts;
using NLog.Targets;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Shared.Logging.Targets;

[Target("CustomDatabase")]
public class DatabaseTarget : TargetWithLayout
{
    private ITableConnection<LogTable>? _databaseService;
    /// <summary>
    /// Only the message text is rendered through this layout; time, level, logger name and
    /// exception are stored in their own columns.
    /// </summary>
    private Layout _messageLayout = new SimpleLayout("${message}");

    public DatabaseTarget(string name, ITableConnection<LogTable> databaseService)
    {
        _databaseService = databaseService;
        Name = name;
    }

    protected override void Write(LogEventInfo logEvent)
    {
        if (_databaseService == null)
        {
            InternalLogger.Warn("Database service is not initialized");
            return;
        }

        try
        {
            _databaseService.InTransaction("Logging", db =>
            {
                // The exception column gets the full ToString text, or null when the event carries
                // no exception.
                _databaseService.Insert(new LogTable
                {
                    Time = logEvent.TimeStamp,
                    Level = logEvent.Level.Name,
                    Source = logEvent.LoggerName,
                    Message = RenderLogEvent(_messageLayout, logEvent),
                    Exception = logEvent.Exception?.ToString(),
                });
            });
        }
        catch (Exception ex)
        {
            // The exception is caught here, so a failing database does not throw back into the
            // logging call; NLog's internal log is the only trace.
            InternalLogger.Error(ex, "Failed to write log entries to database");
        }
    }

    /// <summary>
    /// Batched writes store the same layout output as single events.
    /// </summary>
    protected override void Write(IList<AsyncLogEventInfo> logEvents)
    {
        if (_databaseService == null)
        {
            InternalLogger.Warn("Database service is not initialized");
            return;
        }

        try
        {
            // There is one slot per event, indexed like logEvents, and a slot stays null when its
            // insert succeeded, which the continuations below read as success.
            var errors = new Exception?[logEvents.Count];

            // Batch all inserts in a single transaction for better performance
            _databaseService.InTransactionAsync("Logging", async db =>
            {
                for (var i = 0; i < logEvents.Count; i++)
                {
                    var logEvent = logEvents[i];
                    // Each insert has its own try, so one failed row does not stop the rest of the
                    // batch, and its exception is kept for that event alone.
                    try
                    {
                        var logEvetInfo = logEvent.LogEvent;

                        await _databaseService.InsertAsync(new LogTable
                        {
                            Time = logEvetInfo.TimeStamp,
                            Level = logEvetInfo.Level.Name,
                            Source = logEvetInfo.LoggerName,
                            Message = RenderLogEvent(_messageLayout, logEvetInfo),
                            Exception = logEvetInfo.Exception?.ToString(),
                        });
                    }
                    catch (Exception ex)
                    {
                        errors[i] = ex;
                    }
                }
            }).GetAwaiter().GetResult();

            // Signal the outcome for all pending events
            for (var i = 0; i < logEvents.Count; i++)
            {
                // This runs only after the whole transaction has completed, because the call above
                // blocks on it. For example, with three events where the second insert failed, the
                // continuations get null, that exception, then null.
                logEvents[i].Continuation(errors[i]);
            }
        }
        catch (Exception ex)
        {
            // When the transaction as a whole fails, every event in the batch is completed with
            // this one exception, whatever its own slot held.
            InternalLogger.Error(ex, "Failed to write log entries to database");

            foreach (var logEvent in logEvents)
            {
                logEvent.Continuation(ex);
            }
        }
    }
}
