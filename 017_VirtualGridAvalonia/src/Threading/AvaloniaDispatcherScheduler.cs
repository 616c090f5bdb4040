using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia.Threading;

namespace VirtualGrid.Avalonia.Threading;

/// <summary>
/// Runs scheduled work on Avalonia's UI thread: at once when already there, otherwise posted to
/// the dispatcher; timed work waits on a DispatcherTimer.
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

        Dispatcher.UIThread.Post(() =>
        {
            var timer = new DispatcherTimer { Interval = due };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                result.Disposable = action(this, state);
            };
            result.Disposable = Disposable.Create(timer.Stop);
            timer.Start();
        });
        return result;
    }
}
