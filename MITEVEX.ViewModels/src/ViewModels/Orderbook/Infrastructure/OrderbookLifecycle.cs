/*
 * Serializes orderbook connection attempts through a single-reader channel that a background
 * worker drains, running each select on the UI dispatcher. ResumeAsync opens a fresh channel (an
 * epoch), feeds selections into it and queues a barrier whose completion carries the epoch's first
 * failure. PauseAsync and StopAsync detach the channel, dispose the subscription, complete the
 * writer and await both the worker and cleanup. The pause task is shared until it faults.
 * ResumeAsync first awaits any pending pause, and does nothing after StopAsync.
 */
using System.Reactive.Linq;
using System.Threading.Channels;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;

/// <summary>
/// Ordered, cancellable connect/disconnect workflow for orderbook selections.
/// Owns the worker channel, selection subscription, connection operations,
/// cleanup, liveness, and startup-error propagation.
/// </summary>
/// <typeparam name="T">Item type for connection attempts.</typeparam>
internal sealed class OrderbookLifecycle<T>
{
    private readonly IUiDispatcher _dispatcher;
    private readonly Func<T, Func<bool>, Task> _select;
    private readonly Func<Task> _cleanup;
    private readonly Func<Exception, Task> _reportError;
    /// <summary>
    /// Null while paused; the worker compares this reference with its own channel to tell whether
    /// its epoch is still current.
    /// </summary>
    private Channel<Request?>? _queue;
    private IDisposable? _subscription;
    private Task _worker = Task.CompletedTask;
    private Task _initial = Task.CompletedTask;
    /// <summary>
    /// The last pause task; GetPause reuses it, and ResumeAsync clears it after awaiting it.
    /// </summary>
    private Task? _pause;
    private bool _stopped;

    public OrderbookLifecycle(IUiDispatcher dispatcher, Func<T, Func<bool>, Task> select, Func<Task> cleanup, Func<Exception, Task> reportError)
    {
        _dispatcher = dispatcher;
        _select = select;
        _cleanup = cleanup;
        _reportError = reportError;
    }

    public bool IsActive => _queue is not null;

    public Task EnqueueAsync(T value)
    {
        return OnUi(() =>
        {
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // When paused, the write is not attempted and the result is not true, so the returned
            // task completes at once.
            if (_queue?.Writer.TryWrite(new Request(value, completion)) != true)
                completion.SetResult();

            return completion.Task;
        });
    }

    public Task ResumeAsync(IObservable<T> selections)
    {
        return OnUi(async () =>
        {
            if (_pause is not null)
            {
                await GetPause().ConfigureAwait(true);
                _pause = null;
            }

            if (_stopped)
                return;
            // Already running: waits for the current epoch's barrier, so this caller still sees
            // its startup error.
            if (_queue is not null)
            {
                await _initial.ConfigureAwait(true);
                return;
            }

            var queue = Channel.CreateUnbounded<Request?>(new UnboundedChannelOptions { SingleReader = true });
            _queue = queue;
            _subscription = selections.Subscribe(value =>
                queue.Writer.TryWrite(new Request(value, null)));

            var initial = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Values the subscription delivers synchronously are queued ahead of this barrier, so
            // awaiting it covers their select calls.
            queue.Writer.TryWrite(new Request(default!, initial, true));
            _initial = initial.Task;
            _worker = Process(queue);

            await initial.Task.ConfigureAwait(true);
        });
    }

    private async Task Process(Channel<Request?> queue)
    {
        // Yields so ResumeAsync gets the worker task back before any request is read.
        await Task.Yield();
        Exception? failure = null;
        await foreach (var request in queue.Reader.ReadAllAsync())
        {
            try
            {
                // Select runs only while this channel is current. The callback lets select notice
                // a pause partway through. Barriers skip select.
                await OnUi(() =>
                    _queue == queue && !request!.Barrier
                        ? _select(request.Value, () => _queue == queue)
                        : Task.CompletedTask);
                // A barrier faults with the first failure since the previous barrier, then the
                // record is reset.
                if (request!.Barrier && failure is not null)
                {
                    request.Completion?.TrySetException(failure);
                    failure = null;
                }
                else
                {
                    request.Completion?.TrySetResult();
                }
            }
            catch (Exception exception)
            {
                failure ??= exception;
                // Errors from reporting are swallowed so one bad item does not end the loop.
                try { await _reportError(exception); }
                catch { }
                request!.Completion?.TrySetException(exception);
            }
        }
    }

    public Task PauseAsync()
    {
        return OnUi(GetPause);
    }

    public Task StopAsync()
    {
        return OnUi(() =>
        {
            _stopped = true;
            return GetPause();
        });
    }

    private Task GetPause()
    {
        // A faulted pause is retried; otherwise concurrent callers share one pause.
        return _pause is null || _pause.IsFaulted
            ? (_pause = PauseCore())
            : _pause;
    }

    private async Task PauseCore()
    {
        var queue = _queue;
        _queue = null;
        _subscription?.Dispose();
        _subscription = null;
        // Completing the writer ends ReadAllAsync once queued items drain. Those items skip select
        // because _queue no longer matches.
        queue?.Writer.TryComplete();
        var cleanup = _cleanup();
        await Task.WhenAll(_worker, cleanup).ConfigureAwait(true);
    }

    private Task OnUi(Func<Task> action)
    {
        // Runs inline on the UI thread. Otherwise it dispatches and unwraps the inner task.
        return _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Unwrap();
    }

    /// <param name="Value">Connection item.</param>
    /// <param name="Completion">Processing completion.</param>
    /// <param name="Barrier">Whether this item closes a resumed epoch.</param>
    private sealed record Request(T Value, TaskCompletionSource? Completion, bool Barrier = false);
}
