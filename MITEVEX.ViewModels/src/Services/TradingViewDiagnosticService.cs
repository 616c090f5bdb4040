/*
 * Logs TradingView diagnostic records through a bounded channel drained by one background task, so
 * Report never waits on the logger. Report skips console records unless capture is on and counts
 * records that do not fit in the queue; the worker logs that count as a warning before the next
 * entry it handles. FlushAsync queues a barrier entry and returns once the worker has handled
 * everything ahead of it. DisposeAsync completes the channel and waits for the worker to drain
 * what is left.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.TradingView;

namespace MITEVEX.ViewModels.Services;

public sealed class TradingViewDiagnosticService : ITradingViewDiagnosticSink, IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// With FullMode Wait, TryWrite returns false on a full queue instead of discarding entries,
    /// which is how Report detects a drop; SingleReader matches the one worker, while any number of
    /// threads may write.
    /// </summary>
    private readonly Channel<Entry> _queue;
    private readonly Task _worker;
    private readonly Action<Exception> _failure;
    /// <summary>
    /// Records rejected since the worker last reported; each entry the worker takes swaps it back
    /// to zero.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// Zero until DisposeAsync sets it to 1; the interlocked swap there makes the channel complete
    /// only once.
    /// </summary>
    private int _disposed;

    public bool CaptureConsoleMessages { get; }

    public TradingViewDiagnosticService(ILogger logger, bool captureConsoleMessages = false,
        int capacity = 1024, Action<Exception>? loggingFailure = null)
    {
        _logger = logger;
        CaptureConsoleMessages = captureConsoleMessages;
        // The default handler writes to Trace, because the logger is the thing that failed.
        _failure = loggingFailure ?? (error => Trace.TraceError("TradingView logger failed: {0}", error));
        _queue = Channel.CreateBounded<Entry>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
        _worker = Task.Run(DrainAsync);
    }

    public void Report(TradingViewDiagnosticEventArgs record)
    {
        // && binds tighter than ||, so a record is skipped after dispose, or when it is a console
        // record and capture is off.
        if (Volatile.Read(ref _disposed) != 0
            || record.Kind == "console" && !CaptureConsoleMessages)
        {
            return;
        }

        if (!_queue.Writer.TryWrite(new Entry(record)))
        {
            Interlocked.Increment(ref _dropped);
        }
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // After dispose no barrier can be queued, so waiting for the worker to finish draining
        // serves as the flush.
        if (Volatile.Read(ref _disposed) != 0)
        {
            await _worker.WaitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // RunContinuationsAsynchronously keeps the flushing caller's continuation off the worker
        // loop that calls TrySetResult.
        var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Unlike Report, this waits for space, so a barrier is never dropped; if the channel
            // closes first, the exception path waits for the worker instead.
            await _queue.Writer.WriteAsync(new Entry(null, barrier), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            await _worker.WaitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await barrier.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task DrainAsync()
    {
        await foreach (var entry in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            try
            {
                // Exchange reads and resets in one step: after 3 drops the worker logs "dropped 3
                // records" and the counter is 0; drops after the last entry are reported only when
                // another entry arrives.
                var dropped = Interlocked.Exchange(ref _dropped, 0);
                if (dropped > 0)
                {
                    try
                    {
                        await _logger
                            .Warn($"[TradingView diagnostics-dropped] Application log queue dropped {dropped} records.")
                            .ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        ReportLoggingFailure(error);
                    }
                }

                if (entry.Record is { } record)
                {
                    await WriteAsync(record).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                ReportLoggingFailure(error);
            }
            finally
            {
                // The barrier is released even when logging threw, so FlushAsync cannot hang on a
                // failed write.
                entry.Barrier?.TrySetResult();
            }
        }
    }

    private void ReportLoggingFailure(Exception error)
    {
        // Exceptions from the failure callback are swallowed so the drain loop keeps running.
        try { _failure(error); }
        catch { }
    }

    private Task WriteAsync(TradingViewDiagnosticEventArgs record)
    {
        var message = FormattableString.Invariant(
            $"[TradingView session {record.SessionId} {record.Kind} stage={record.Stage} elapsedMs={record.ElapsedMilliseconds:F1} timestamp={record.Timestamp:O}] {record.Details}");

        // Successful non-terminal console records, and startup records at any stage but
        // "initialized", go to debug; everything else maps by severity, with Success and unlisted
        // values going to info.
        if (record.Severity == TradingViewDiagnosticSeverity.Success && !record.IsTerminal
            && (record.Kind == "console"
                || record.Kind == "startup" && record.Stage != "initialized"))
        {
            return _logger.Debug(message);
        }

        return record.Severity switch
        {
            TradingViewDiagnosticSeverity.Warning => _logger.Warn(message),
            TradingViewDiagnosticSeverity.Error => _logger.Error(message),
            _ => _logger.Info(message)
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _queue.Writer.TryComplete();
        }

        // Every call awaits the worker, repeat calls included, so each returns only after draining
        // ends.
        await _worker.ConfigureAwait(false);
    }

    private sealed record Entry(
        TradingViewDiagnosticEventArgs? Record,
        TaskCompletionSource? Barrier = null);
}
