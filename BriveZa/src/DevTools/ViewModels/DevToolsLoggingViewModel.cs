/*
 * Backs a logging dev tool panel. Its commands write one test message through either the engine
 * logger or the Microsoft ILogger, change the level the engine logger applies to ILogger users,
 * and start or stop two independent load generators. One generator writes numbered entries to the
 * engine logger and the other pushes them through the app-feedback funnel, each at a configurable
 * total rate split across a fixed number of worker tasks. A start command stores a fresh
 * cancellation source in a field and runs the workers in the background. The stop command cancels
 * that source, and the background run disposes it and clears the field once every worker has
 * ended.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Logging Dev Tools")]
public partial class DevToolsLoggingViewModel : DevToolViewModelBase, IDisposable
{
    private readonly MITEVEX.Engine.Logging.Logger _logger;
    private readonly ILogger _mslLogger;
    private readonly ISWFunnel _swFunnel;

    [ObservableProperty]
    public partial LogLevel LogLevelForUsersOfMSLogger { get; set; }

    [ObservableProperty]
    public partial DevToolsLogSpamLevel LogSpammerLogLevel { get; set; } = DevToolsLogSpamLevel.Info;

    [ObservableProperty]
    public partial decimal LogSpammerEntriesPerSecond { get; set; } = 10;

    [ObservableProperty]
    public partial int LogSpammerThreadCount { get; set; } = 1;
    
    [ObservableProperty]
    public partial bool IsLogSpammerRunning { get; set; }

    [ObservableProperty]
    public partial bool LogSpammerLogsCaughtException { get; set; }

    [ObservableProperty]
    public partial DevToolsLogSpamLevel AppFeedbackSpammerLogLevel { get; set; } = DevToolsLogSpamLevel.Info;

    [ObservableProperty]
    public partial decimal AppFeedbackSpammerEntriesPerSecond { get; set; } = 10;

    [ObservableProperty]
    public partial int AppFeedbackSpammerThreadCount { get; set; } = 1;

    [ObservableProperty]
    public partial bool IsAppFeedbackSpammerRunning { get; set; }

    [ObservableProperty]
    public partial bool AppFeedbackSpammerPushesCaughtException { get; set; }

    public ICommand LogMessage { get; }
    public ICommand LogMSMessage { get; }
    public ICommand SetLogLevelForUsersOfMSLogger { get; }
    public ICommand SetLogSpammerLogLevel { get; }
    public ICommand StartLogSpammer { get; }
    public ICommand StopLogSpammer { get; }
    public ICommand SetAppFeedbackSpammerLogLevel { get; }
    public ICommand StartAppFeedbackSpammer { get; }
    public ICommand StopAppFeedbackSpammer { get; }

    /// <summary>
    /// Holds the cancellation source of the current or last started log generator run. It is null
    /// before the first start and after a finished run clears it.
    /// </summary>
    private CancellationTokenSource? _logSpammerCancellationTokenSource;
    private CancellationTokenSource? _appFeedbackSpammerCancellationTokenSource;
    /// <summary>
    /// Shared by all workers of the log generator, so it is only changed through Interlocked. It is
    /// never reset, so numbering carries on across runs.
    /// </summary>
    private long _logSpammerEntryCount;
    private long _appFeedbackSpammerEntryCount;

    public override bool ShowAsDialog => false;

    public DevToolsLoggingViewModel(MITEVEX.Engine.Logging.Logger logger, ILogger mslLogger, ISWFunnel swFunnel) : base(new DialogSize(800, 600))
    {
        _logger = logger;
        _mslLogger = mslLogger;
        _swFunnel = swFunnel;

        // Seeds the property from the engine logger. If the value differs from the default, the
        // assignment also raises the change hook at the end of the class, which writes the same
        // value back.
        LogLevelForUsersOfMSLogger = _logger.LogLevelForUsersOfMSLogger;

        LogMessage = ReactiveCommand.Create(() => _logger.Info("Hello World from Logger"));
        LogMSMessage = ReactiveCommand.Create(() => _mslLogger.LogInformation("Hello World from Microsoft.Extensions.Logging.ILogger"));
        // The level arrives as the command parameter, and setting the property runs the change
        // hook that applies it.
        SetLogLevelForUsersOfMSLogger = ReactiveCommand.Create<LogLevel>(value => LogLevelForUsersOfMSLogger = value);
        SetLogSpammerLogLevel = ReactiveCommand.Create<DevToolsLogSpamLevel>(value => LogSpammerLogLevel = value);
        StartLogSpammer = ReactiveCommand.Create(StartLogSpammerLoop);
        StopLogSpammer = ReactiveCommand.Create(StopLogSpammerLoop);
        SetAppFeedbackSpammerLogLevel = ReactiveCommand.Create<DevToolsLogSpamLevel>(value => AppFeedbackSpammerLogLevel = value);
        StartAppFeedbackSpammer = ReactiveCommand.Create(StartAppFeedbackSpammerLoop);
        StopAppFeedbackSpammer = ReactiveCommand.Create(StopAppFeedbackSpammerLoop);
    }

    private void StartLogSpammerLoop()
    {
        // A second start while running is ignored, so each generator has at most one active run.
        if (IsLogSpammerRunning)
        {
            return;
        }

        var cancellationTokenSource = new CancellationTokenSource();
        // The thread count is read once here, and zero or a negative value becomes 1. Changing the
        // property mid-run has no effect until the next start.
        var threadCount = Math.Max(1, LogSpammerThreadCount);

        _logSpammerCancellationTokenSource = cancellationTokenSource;
        IsLogSpammerRunning = true;

        // Fire-and-forget run. The rate is passed as a getter so edits apply to running workers,
        // and the last argument lets the run check later whether it is still the current one.
        _ = Task.Run(() =>
            RunSpammer(
                cancellationTokenSource,
                threadCount,
                () => LogSpammerEntriesPerSecond,
                EmitLogSpamEntry,
                () => _logSpammerCancellationTokenSource));
    }

    private void StopLogSpammerLoop()
    {
        _logSpammerCancellationTokenSource?.Cancel();
        // The flag drops at once, before the workers notice cancellation. A new start can
        // therefore begin while the old run is still winding down, and its new source replaces the
        // field.
        IsLogSpammerRunning = false;
    }

    private void StartAppFeedbackSpammerLoop()
    {
        if (IsAppFeedbackSpammerRunning)
        {
            return;
        }

        var cancellationTokenSource = new CancellationTokenSource();
        var threadCount = Math.Max(1, AppFeedbackSpammerThreadCount);

        _appFeedbackSpammerCancellationTokenSource = cancellationTokenSource;
        IsAppFeedbackSpammerRunning = true;

        _ = Task.Run(() =>
            RunSpammer(
                cancellationTokenSource,
                threadCount,
                () => AppFeedbackSpammerEntriesPerSecond,
                EmitAppFeedbackSpamEntry,
                () => _appFeedbackSpammerCancellationTokenSource));
    }

    private void StopAppFeedbackSpammerLoop()
    {
        _appFeedbackSpammerCancellationTokenSource?.Cancel();
        IsAppFeedbackSpammerRunning = false;
    }

    /// <summary>
    /// Serves both generators. The first argument is the run's own source, which this method owns
    /// and disposes.
    /// </summary>
    private async Task RunSpammer(
        CancellationTokenSource cancellationTokenSource,
        int threadCount,
        Func<decimal> getEntriesPerSecond,
        Func<Task> emitSpamEntry,
        Func<CancellationTokenSource?> getCurrentCancellationTokenSource)
    {
        try
        {
            // Each worker runs in its own Task.Run and ends when it sees cancellation at its loop
            // test or when its delay throws.
            await Task.WhenAll(Enumerable.Range(0, threadCount)
                .Select(_ => Task.Run(() =>
                    RunSpammerWorker(threadCount, getEntriesPerSecond, emitSpamEntry, cancellationTokenSource.Token)))
                .ToArray());
        }
        catch (OperationCanceledException)
        {
            // Stopped by the user.
        }
        finally
        {
            // Disposal happens only here, after every worker has finished with the token.
            cancellationTokenSource.Dispose();

            // Clears the field only if it still holds this run's source. After a stop followed by
            // a start, the field holds the newer source, and clearing it would leave Stop unable
            // to cancel the new run.
            if (ReferenceEquals(getCurrentCancellationTokenSource(), cancellationTokenSource))
            {
                if (ReferenceEquals(_logSpammerCancellationTokenSource, cancellationTokenSource))
                {
                    _logSpammerCancellationTokenSource = null;
                }
                else if (ReferenceEquals(_appFeedbackSpammerCancellationTokenSource, cancellationTokenSource))
                {
                    _appFeedbackSpammerCancellationTokenSource = null;
                }
            }
        }
    }

    /// <summary>
    /// Paces entries on an absolute schedule rather than sleeping a fixed delay after each entry,
    /// so time spent emitting does not lower the rate.
    /// </summary>
    private async Task RunSpammerWorker(
        int threadCount,
        Func<decimal> getEntriesPerSecond,
        Func<Task> emitSpamEntry,
        CancellationToken cancellationToken)
    {
        var nextLogAt = DateTimeOffset.UtcNow;

        while (!cancellationToken.IsCancellationRequested)
        {
            await emitSpamEntry();

            // The total rate is split evenly: 10 per second over 2 workers gives 5 per worker, a
            // delay of 0.2 seconds. A rate of zero or below is raised to 0.0001, which with one
            // worker means one entry per 10000 seconds.
            var entriesPerSecondForWorker = Math.Max(0.0001m, getEntriesPerSecond()) / threadCount;
            var delay = TimeSpan.FromSeconds((double)(1m / entriesPerSecondForWorker));
            nextLogAt += delay;

            var waitTime = nextLogAt - DateTimeOffset.UtcNow;
            // When the schedule has fallen behind, it restarts from now instead of emitting a
            // burst of entries to catch up.
            if (waitTime > TimeSpan.Zero)
            {
                await Task.Delay(waitTime, cancellationToken);
            }
            else
            {
                nextLogAt = DateTimeOffset.UtcNow;
            }
        }
    }

    private Task EmitLogSpamEntry()
    {
        // Uses Interlocked because several workers call this at the same time.
        var entryNumber = Interlocked.Increment(ref _logSpammerEntryCount);
        if (LogSpammerLogsCaughtException)
        {
            return EmitCaughtExceptionLogSpamEntry(entryNumber);
        }

        var message = $"Dev tools log spam entry {entryNumber}";

        // The level is read for each entry, so changes take effect mid-run. An Error entry also
        // passes the method name as a second argument.
        return LogSpammerLogLevel switch
        {
            DevToolsLogSpamLevel.Debug => _logger.Debug(message),
            DevToolsLogSpamLevel.Info => _logger.Info(message),
            DevToolsLogSpamLevel.Warn => _logger.Warn(message),
            DevToolsLogSpamLevel.Error => _logger.Error(message, nameof(EmitLogSpamEntry)),
            _ => _logger.Info(message)
        };
    }

    private Task EmitAppFeedbackSpamEntry()
    {
        var entryNumber = Interlocked.Increment(ref _appFeedbackSpammerEntryCount);
        if (AppFeedbackSpammerPushesCaughtException)
        {
            return EmitCaughtExceptionAppFeedbackSpamEntry(entryNumber);
        }

        var message = $"Dev tools app feedback spam entry {entryNumber}";

        // The level is mapped for each entry. The worker awaits the returned task before it
        // schedules the next entry.
        return _swFunnel.AppFeedback(message, ToLoggerLevel(AppFeedbackSpammerLogLevel));
    }

    private async Task EmitCaughtExceptionLogSpamEntry(long entryNumber)
    {
        try
        {
            // The thrown exception comes back through the awaited task and is caught here, so each
            // entry reports a real exception with its stack trace.
            await RunLogSpamMethodThatThrows(entryNumber);
        }
        catch (Exception exception)
        {
            await LogCaughtException(entryNumber, exception);
        }
    }

    private async Task EmitCaughtExceptionAppFeedbackSpamEntry(long entryNumber)
    {
        try
        {
            await RunAppFeedbackSpamMethodThatThrows(entryNumber);
        }
        catch (Exception exception)
        {
            await PushCaughtExceptionAppFeedback(entryNumber, exception);
        }
    }

    private static async Task RunLogSpamMethodThatThrows(long entryNumber)
    {
        // Yield makes the method resume asynchronously before it throws, so the exception reaches
        // the caller only through the returned task.
        await Task.Yield();
        throw new InvalidOperationException($"Dev tools log spam exception {entryNumber}");
    }

    private static async Task RunAppFeedbackSpamMethodThatThrows(long entryNumber)
    {
        await Task.Yield();
        throw new InvalidOperationException($"Dev tools app feedback spam exception {entryNumber}");
    }

    private Task LogCaughtException(long entryNumber, Exception exception)
    {
        var message = $"Dev tools caught log spam exception {entryNumber}: {exception}";

        // Unlike the other levels, Error passes the exception object and method name instead of
        // the formatted message.
        return LogSpammerLogLevel switch
        {
            DevToolsLogSpamLevel.Debug => _logger.Debug(message),
            DevToolsLogSpamLevel.Info => _logger.Info(message),
            DevToolsLogSpamLevel.Warn => _logger.Warn(message),
            DevToolsLogSpamLevel.Error => _logger.Error(exception, nameof(LogCaughtException)),
            _ => _logger.Info(message)
        };
    }

    private Task PushCaughtExceptionAppFeedback(long entryNumber, Exception exception)
    {
        var message = $"Dev tools caught app feedback spam exception {entryNumber}: {exception}";

        return _swFunnel.AppFeedback(message, ToLoggerLevel(AppFeedbackSpammerLogLevel));
    }

    /// <summary>
    /// Warn maps to Warning, and any value outside the four named ones falls back to Info.
    /// </summary>
    private static LoggerLevel ToLoggerLevel(DevToolsLogSpamLevel logLevel)
    {
        return logLevel switch
        {
            DevToolsLogSpamLevel.Debug => LoggerLevel.Debug,
            DevToolsLogSpamLevel.Info => LoggerLevel.Info,
            DevToolsLogSpamLevel.Warn => LoggerLevel.Warning,
            DevToolsLogSpamLevel.Error => LoggerLevel.Error,
            _ => LoggerLevel.Info
        };
    }

    /// <summary>
    /// Only signals cancellation. Each background run disposes its own source once its workers end.
    /// </summary>
    public void Dispose()
    {
        StopLogSpammerLoop();
        StopAppFeedbackSpammerLoop();
    }

    partial void OnLogLevelForUsersOfMSLoggerChanged(LogLevel value)
    {
        // The new level is applied to the injected logger only when the global logger is an engine
        // logger. Otherwise only the property changes.
        if (GlobalServices.Logger is MITEVEX.Engine.Logging.Logger)
        {
            _logger.LogLevelForUsersOfMSLogger = value;
        }
    }
}
