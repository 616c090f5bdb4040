using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia.Threading;

namespace VirtualGrid.Avalonia.Threading;

/// <summary>
/// Runs scheduled work on Avalonia's UI thread: at once when already there, otherwise posted to
/// the dispatcher; timed work is posted when its time comes.
/// </summary>
public sealed class AvaloniaDispatcherScheduler : LocalScheduler
{
    public static AvaloniaDispatcherScheduler Instance { get; } = new();

    public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        var result = new SerialDisposable();
        var due = Scheduler.Normalize(dueTime);
        if (due == TimeSpan.Zero)
        {
            if (Dispatcher.UIThread.CheckAccess())
                return action(this, state);

            var cancel = new BooleanDisposable();
            result.Disposable = cancel;
            Dispatcher.UIThread.Post(() =>
            {
                if (!cancel.IsDisposed)
                    result.Disposable = action(this, state);
            });
            return result;
        }

        // A thread-pool timer waits, then the work is posted, so it runs on the UI thread whether
        // or not a dispatcher loop is pumping timers.
        var stopped = new BooleanDisposable();
        var timer = new System.Threading.Timer(_ => Dispatcher.UIThread.Post(() =>
        {
            if (!stopped.IsDisposed)
                result.Disposable = action(this, state);
        }), null, due, System.Threading.Timeout.InfiniteTimeSpan);
        result.Disposable = new CompositeDisposable(timer, stopped);
        return result;
    }
}
