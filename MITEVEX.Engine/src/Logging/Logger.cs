/*
 * Logs to a log4net rolling file and, for each entry, keeps it in a bounded in-memory history and
 * raises OnLog. From warning level up, it also awaits every log-event subscriber in turn. One
 * Write path serves both the engine's own ILogger and Microsoft.Extensions.Logging, whose levels
 * are mapped onto LoggerLevel and filtered by LogLevelForUsersOfMSLogger. The file appender is
 * configured once per process under a static lock. After InjectCircularDependencies hands over the
 * funnel, app feedback is kept in its own bounded history and Error_UI also sends errors to the
 * funnel.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ConcurrentCollections;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Logging;

/// <summary>
/// The program's one logger. It writes to a rolling log file, keeps the recent entries for the log
/// viewer, raises OnLog for each entry and passes warnings and errors to the log-event subscribers.
/// Error_UI also reaches the user as app feedback once the funnel is injected.
/// </summary>
public class Logger : MITEVEX.Models.Interfaces.ILogger, Microsoft.Extensions.Logging.ILogger
{
    /// <summary>
    /// Cap shared by both histories; Enqueue drops the oldest entries once a queue passes it.
    /// </summary>
    private const int MaxHistory = 1000;
    /// <summary>
    /// Static, so several Logger instances configuring at once cannot each add an appender.
    /// </summary>
    private static readonly object _configureLock = new();

    private readonly ILog _log;
    private readonly ConcurrentQueue<SWLogEvent> _history = new();
    private readonly ConcurrentQueue<SWAppFeedback> _appFeedbackHistory = new();
    private readonly ConcurrentHashSet<Func<SWLogEvent, Task>> _logEventSubscribers = new();
    /// <summary>
    /// Every text ever sent through the Once methods; entries are never removed, so each text is
    /// written at most once per Logger.
    /// </summary>
    private readonly ConcurrentHashSet<string> _messagesLoggedOnce = new();
    /// <summary>
    /// Null until InjectCircularDependencies; until then Error_UI skips the feedback step.
    /// </summary>
    private ISWFunnel? _swFunnel;

    public event EventHandler<SWLogEvent>? OnLog;

    /// <summary>
    /// The lowest level that log calls through Microsoft.Extensions.Logging write.
    /// </summary>
    public LogLevel LogLevelForUsersOfMSLogger { get; set; } = LogLevel.Information;

    public Logger()
    {
        // Sets up the appender on the root logger, which the logger fetched next inherits.
        ConfigureFileAppender();
        _log = LogManager.GetLogger(typeof(Logger));
    }

    /// <summary>
    /// The funnel is created after the logger, so it is handed in once both exist. From then on
    /// app feedback is kept for the history and Error_UI reaches the user.
    /// </summary>
    public void InjectCircularDependencies(IBufferManager bufferManager, OnlineMonitor onlineMonitor, ISWFunnel swFunnel)
    {
        _swFunnel = swFunnel;
        // Each call adds another subscription, and none is removed here.
        swFunnel.SubscribeToAppFeedback(SWSubscribeType.Subscribe, feedback =>
        {
            Enqueue(_appFeedbackHistory, feedback);
            return Task.CompletedTask;
        });
    }

    public bool SubscribeToLogEvents(SWSubscribeType subscribe, Func<SWLogEvent, Task> callback)
    {
        // Returns whether the set changed: false for a repeated subscribe or for removing an
        // unknown callback.
        return subscribe == SWSubscribeType.Subscribe
            ? _logEventSubscribers.Add(callback)
            : _logEventSubscribers.TryRemove(callback);
    }

    /// <summary>
    /// A snapshot in arrival order, which Enqueue trims back to MaxHistory.
    /// </summary>
    public List<SWLogEvent> GetHistoricalLogEventArgs() => _history.ToList();

    public List<SWAppFeedback> GetHistoricalAppFeedbackEventArgs() => _appFeedbackHistory.ToList();

    public Task Debug(string message) => Write(LoggerLevel.Debug, message);

    public Task Info(string message) => Write(LoggerLevel.Info, message);

    public Task Warn(string message) => Write(LoggerLevel.Warning, message);

    /// <summary>
    /// The caller's member name is prefixed, so a message "timeout" logged from Init is written as
    /// "Init: timeout".
    /// </summary>
    public Task Error(string message, [CallerMemberName] string callingMemberName = "") => Write(LoggerLevel.Error, $"{callingMemberName}: {message}");

    public Task Error(Exception exception, [CallerMemberName] string callingMemberName = "") => Write(LoggerLevel.Error, $"{callingMemberName}: {exception}");

    /// <summary>
    /// The error is written to the log before any feedback is sent.
    /// </summary>
    public async Task Error_UI(Exception exception, [CallerMemberName] string callingMemberName = "")
    {
        await Error(exception, callingMemberName);
        // An exchange error goes through the funnel's own overload: its Message is the exchange's
        // error message, which many errors lack.
        if (_swFunnel != null)
        {
            await (exception is ExchangeException { ExchangeError: { } exchangeError }
                ? _swFunnel.AppFeedback(exchangeError)
                : _swFunnel.AppFeedback(exception.Message, LoggerLevel.Error, ExchangeName.None, callingMemberName));
        }
    }

    /// <summary>
    /// The object argument is ignored; only the message text decides whether it was written before.
    /// </summary>
    public Task LogDebugMessageOnce(string message, object? o = null) => WriteOnce(LoggerLevel.Debug, message);

    public Task LogInfoMessageOnce(string message, object? o = null) => WriteOnce(LoggerLevel.Info, message);

    public Task LogWarningMessageOnce(string message, object? o = null) => WriteOnce(LoggerLevel.Warning, message);

    /// <summary>
    /// The caller's name is part of the de-duplication key, so the same text from two members is
    /// written twice.
    /// </summary>
    public Task LogErrorMessageOnce(string message, [CallerMemberName] string callingMemberName = "") => WriteOnce(LoggerLevel.Error, $"{callingMemberName}: {message}");

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Checked first, so None and levels below the threshold never reach the formatter.
        if (!IsEnabled(logLevel))
        {
            return;
        }
        var message = formatter(state, exception);
        // The exception is appended on a new line after the formatted text.
        if (exception != null)
        {
            message += Environment.NewLine + exception;
        }
        // Critical, and any level not listed, becomes Error.
        var level = logLevel switch
        {
            LogLevel.Trace => LoggerLevel.Trace,
            LogLevel.Debug => LoggerLevel.Debug,
            LogLevel.Information => LoggerLevel.Info,
            LogLevel.Warning => LoggerLevel.Warning,
            _ => LoggerLevel.Error
        };
        // Not awaited, since this API is synchronous, so the caller does not wait for subscribers.
        _ = Write(level, message);
    }

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= LogLevelForUsersOfMSLogger;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    private Task WriteOnce(LoggerLevel level, string message)
    {
        // Add is false when the text is already in the set, so repeats return without writing.
        return _messagesLoggedOnce.Add(message) ? Write(level, message) : Task.CompletedTask;
    }

    private async Task Write(LoggerLevel level, string message)
    {
        // Trace shares log4net's Debug and Success shares Info; any level not listed goes to
        // Error.
        switch (level)
        {
            case LoggerLevel.Trace:
            case LoggerLevel.Debug:
                _log.Debug(message);
                break;
            case LoggerLevel.Info:
            case LoggerLevel.Success:
                _log.Info(message);
                break;
            case LoggerLevel.Warning:
                _log.Warn(message);
                break;
            default:
                _log.Error(message);
                break;
        }

        var logEvent = new SWLogEvent(message, level);
        // Every level, debug included, goes into the history and OnLog.
        Enqueue(_history, logEvent);
        OnLog?.Invoke(this, logEvent);

        // Levels ordered below Warning stop here; the rest go on to subscribers.
        if (level < LoggerLevel.Warning)
        {
            return;
        }
        // Subscribers are awaited one at a time. A failing one is logged straight to log4net
        // rather than through Write, so the failure is not sent back to the subscribers.
        foreach (var subscriber in _logEventSubscribers)
        {
            try
            {
                await subscriber(logEvent);
            }
            catch (Exception exception)
            {
                _log.Error("A log-event subscriber failed", exception);
            }
        }
    }

    private static void Enqueue<T>(ConcurrentQueue<T> queue, T item)
    {
        queue.Enqueue(item);
        // Trims from the front until back at the cap: at 1000 entries, adding one makes 1001 and
        // the oldest is dequeued.
        while (queue.Count > MaxHistory && queue.TryDequeue(out _))
        {
        }
    }

    /// <summary>
    /// One rolling file on the root logger, in the Logs folder beside the settings: log.txt and
    /// one earlier file, log.txt.1.
    /// </summary>
    private static void ConfigureFileAppender()
    {
        lock (_configureLock)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            // If the root already has a file appender, nothing is added, so lines are not written
            // twice.
            if (hierarchy.Root.Appenders.OfType<FileAppender>().Any())
            {
                return;
            }
            var layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss.fff} %-5level [%thread] %message%newline");
            // The layout and the appender both need ActivateOptions before they are used.
            layout.ActivateOptions();
            // Rolls by size at 20 MB and keeps one backup; MinimalLock holds the file only while
            // writing each entry.
            var appender = new RollingFileAppender
            {
                Name = "main",
                File = Path.Combine(FilePathService.GetApplicationDataFolder(), "Logs", "log.txt"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 1,
                MaximumFileSize = "20MB",
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            hierarchy.Root.AddAppender(appender);
            // Root at Debug lets debug entries through to the file.
            hierarchy.Root.Level = Level.Debug;
            hierarchy.Configured = true;
        }
    }
}
