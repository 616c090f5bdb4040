/*
 * Wraps a SemaphoreSlim so that, when the logger has Warning enabled, a wait longer than a
 * threshold logs a warning with the holder's and the waiter's stack traces, and a timeout logs the
 * holder's trace. A successful traced acquire stores the waiter's trace and a timestamp as holder
 * state, which Release clears. At Trace level, wait time and hold time are also logged. With no
 * logger, or with Warning disabled, Wait and WaitAsync go straight to the inner semaphore and
 * record no holder state. All logging passes through Log, whose thread-static flag drops nested
 * log calls.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;

namespace TEMImage.Shared.Database.Types;

/// <summary>
/// A <see cref="SemaphoreSlim"/> that traces slow waits with the acquiring
/// thread's stack trace and records where the lock was acquired.
/// </summary>
public sealed class TracedSemaphoreSlim
{
    private readonly SemaphoreSlim _semaphore;

    private readonly string _name;

    private readonly ILogger? _logger;

    private readonly IDispatcher? _dispatcher;

    /// <summary>
    /// How long a wait may run before the still-waiting warning; defaults to
    /// DatabaseMetrics.SlowLockWait when none is given.
    /// </summary>
    private readonly TimeSpan _slowWaitThreshold;

    /// <summary>
    /// When false, CaptureStackTrace returns null and every trace prints as not recorded.
    /// </summary>
    private readonly bool _captureStackTraces;

    /// <summary>
    /// The stack trace where the current holder acquired the lock, if tracing was on.
    /// </summary>
    private StackTrace? _holderStackTrace;

    /// <summary>
    /// Timestamp of when the lock was acquired, or 0 if it is not held.
    /// </summary>
    private long _acquiredTimestamp;

    /// <summary>
    /// Guards against re-entrancy when the logger itself acquires a lock.
    /// </summary>
    [ThreadStatic]
    private static bool t_isLogging;

    /// <summary>
    /// initialCount and maxCount go straight to the inner SemaphoreSlim. Without a logger,
    /// IsTracing is false and every wait takes the untraced path.
    /// </summary>
    public TracedSemaphoreSlim(
        int initialCount,
        int maxCount,
        string name,
        ILogger? logger = null,
        IDispatcher? dispatcher = null,
        TimeSpan? slowWaitThreshold = null,
        bool captureStackTraces = true )
    {
        _semaphore = new SemaphoreSlim(initialCount, maxCount);
        _name = name;
        _logger = logger;
        _dispatcher = dispatcher;
        _slowWaitThreshold = slowWaitThreshold ?? DatabaseMetrics.SlowLockWait;
        _captureStackTraces = captureStackTraces;
    }

    public int CurrentCount => _semaphore.CurrentCount;

    /// <summary>
    /// Whether the logger's Warning level is enabled.
    /// </summary>
    private bool IsTracing => _logger?.IsEnabled( Microsoft.Extensions.Logging.LogLevel.Warning ) ?? false;

    public void Wait()
    {
        Wait( Timeout.Infinite );
    }

    /// <summary>
    /// Returns whether the lock was taken within millisecondsTimeout, where Timeout.Infinite waits
    /// without limit.
    /// </summary>
    public bool Wait( int millisecondsTimeout )
    {
        if( !IsTracing )
        {
            return _semaphore.Wait( millisecondsTimeout );
        }

        // The waiter's trace and UI-thread flag are taken before waiting so they describe the
        // caller; isUIThread stays null when there is no dispatcher.
        StackTrace? waiterStackTrace = CaptureStackTrace();
        bool? isUIThread = _dispatcher?.CheckAccess();
        long start = Stopwatch.GetTimestamp();

        // The cast drops fractional milliseconds; for example, a 250.9 ms threshold becomes 250.
        int slowWaitMillisecondsTimeout = (int)_slowWaitThreshold.TotalMilliseconds;
        bool acquired;
        // The wait is split in two. With a 5000 ms threshold and a 12000 ms timeout, it waits 5000
        // ms, logs still waiting, then waits the remaining 7000 ms, so the total stays 12000.
        // Timeouts at or below the threshold are waited in one call with no still-waiting warning.
        if( millisecondsTimeout == Timeout.Infinite ||
            millisecondsTimeout > slowWaitMillisecondsTimeout )
        {
            acquired = _semaphore.Wait( slowWaitMillisecondsTimeout );
            if( !acquired )
            {
                LogStillWaiting( start, isUIThread, waiterStackTrace );
                acquired = _semaphore.Wait(
                    millisecondsTimeout == Timeout.Infinite
                        ? Timeout.Infinite
                        : millisecondsTimeout - slowWaitMillisecondsTimeout );
            }
        }
        else
        {
            acquired = _semaphore.Wait( millisecondsTimeout );
        }

        if( acquired )
        {
            OnAcquired( start, isUIThread, waiterStackTrace );
        }
        else
        {
            // The holder's trace prints as not recorded when the holder acquired through the
            // untraced path or capture is off.
            Log( Microsoft.Extensions.Logging.LogLevel.Warning,
                "Timed out after {ElapsedMs} ms waiting for the {LockName} lock, on UI thread: {IsUIThread}\n" +
                "Holder acquired it at:\n{HolderStackTrace}",
                ElapsedMs( start ), _name, isUIThread, FormatStackTrace( _holderStackTrace ) );
        }

        return acquired;
    }

    /// <summary>
    /// The stack and UI-thread flag are captured here, before any await, so the fixed skip count in
    /// CaptureStackTrace lands on this method's caller.
    /// </summary>
    public Task WaitAsync( CancellationToken cancellationToken = default )
    {
        if( !IsTracing )
        {
            return _semaphore.WaitAsync( cancellationToken );
        }

        return TracedWaitAsync( CaptureStackTrace(), _dispatcher?.CheckAccess(), cancellationToken );
    }

    public void Release()
    {
        // Holder state is read and cleared before releasing. Otherwise a waiter that acquires
        // right after Release could have its fresh state wiped by these assignments.
        long acquiredTimestamp = _acquiredTimestamp;
        _acquiredTimestamp = 0;
        _holderStackTrace = null;
        _semaphore.Release();

        if( _logger?.IsEnabled( Microsoft.Extensions.Logging.LogLevel.Trace ) ?? false )
        {
            // A zero timestamp means the acquire took the untraced path, so there is no hold time
            // to report.
            if( acquiredTimestamp != 0 )
            {
                Log( Microsoft.Extensions.Logging.LogLevel.Trace,
                    "Released the {LockName} lock after holding it {HeldMs} ms",
                    _name, ElapsedMs( acquiredTimestamp ) );
            }
        }
    }

    /// <summary>
    /// Waits up to the threshold, logs still waiting, then waits with no timeout. A cancelled token
    /// makes either wait throw OperationCanceledException, so OnAcquired is skipped.
    /// </summary>
    private async Task TracedWaitAsync( StackTrace? waiterStackTrace, bool? isUIThread, CancellationToken cancellationToken )
    {
        long start = Stopwatch.GetTimestamp();

        if( !await _semaphore.WaitAsync( _slowWaitThreshold, cancellationToken ).ConfigureAwait( false ) )
        {
            LogStillWaiting( start, isUIThread, waiterStackTrace );
            await _semaphore.WaitAsync( cancellationToken ).ConfigureAwait( false );
        }

        OnAcquired( start, isUIThread, waiterStackTrace );
    }

    /// <summary>
    /// NoInlining keeps this method a real frame so the skip count stays right. Through the
    /// parameterless Wait, that overload's own frame still heads the trace.
    /// </summary>
    [MethodImpl( MethodImplOptions.NoInlining )]
    private StackTrace? CaptureStackTrace()
    {
        // Skip CaptureStackTrace and the Wait/WaitAsync frame.
        return _captureStackTraces ? new StackTrace( skipFrames: 2, fNeedFileInfo: false ) : null;
    }

    /// <summary>
    /// The waiter's trace becomes the holder trace, and the timestamp starts the hold time that
    /// Release reads and resets.
    /// </summary>
    private void OnAcquired( long waitStart, bool? isUIThread, StackTrace? holderStackTrace )
    {
        _holderStackTrace = holderStackTrace;
        _acquiredTimestamp = Stopwatch.GetTimestamp();

        if( _logger?.IsEnabled( Microsoft.Extensions.Logging.LogLevel.Trace ) ?? false )
        {
            Log( Microsoft.Extensions.Logging.LogLevel.Trace,
                "Acquired the {LockName} lock after {WaitMs} ms, on UI thread: {IsUIThread}",
                _name, ElapsedMs( waitStart ), isUIThread );
        }
    }

    private void LogStillWaiting( long waitStart, bool? isUIThread, StackTrace? waiterStackTrace )
    {
        Log( Microsoft.Extensions.Logging.LogLevel.Warning,
            "Still waiting for the {LockName} lock after {ElapsedMs} ms, on UI thread: {IsUIThread}\n" +
            "Holder acquired it at:\n{HolderStackTrace}\n" +
            "Waiter is at:\n{WaiterStackTrace}",
            _name, ElapsedMs( waitStart ), isUIThread, FormatStackTrace( _holderStackTrace ), FormatStackTrace( waiterStackTrace ) );
    }

    /// <summary>
    /// The thread-static flag makes a Log call that re-enters on the same thread, such as a logger
    /// taking this lock, return silently instead of recursing. The finally resets the flag even if
    /// the logger throws. Every caller first checks the logger through IsTracing or a Trace-level
    /// test, so _logger is non-null here.
    /// </summary>
    private void Log( Microsoft.Extensions.Logging.LogLevel level, string message, params object?[] args )
    {
        if( t_isLogging )
        {
            return;
        }

        t_isLogging = true;
        try
        {
            _logger!.Log( level, message, args );
        }
        finally
        {
            t_isLogging = false;
        }
    }

    /// <summary>
    /// Stopwatch.GetElapsedTime turns the timestamp into a TimeSpan, which
    /// OperationTiming.ToMilliseconds converts for the log.
    /// </summary>
    private static double ElapsedMs( long startTimestamp )
    {
        return OperationTiming.ToMilliseconds( Stopwatch.GetElapsedTime( startTimestamp ) );
    }

    /// <summary>
    /// A null trace prints as an indented not-recorded marker; real traces lose trailing whitespace
    /// so the message layout stays compact.
    /// </summary>
    private static string FormatStackTrace( StackTrace? stackTrace )
    {
        return stackTrace?.ToString().TrimEnd() ?? "   (not recorded)";
    }
}
