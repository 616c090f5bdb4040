/*
 * Lets any thread queue adds, clears and leading trims, then applies them in order to an
 * observable collection on the main thread. A queue flush happens on each timer tick (every 250 ms
 * by default) while items are waiting, or right away on resume. Data exposes the collection
 * read-only. Pausing and resuming must be called on the UI thread, and while paused the actions
 * keep piling up. Dispose takes effect once: it drops later calls, stops the ticks, then clears
 * everything on the main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Platform;
using LiveChartsCore.Defaults;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public class ChartSeries<T> : IDisposable
{
    private enum ChartSeriesAction
    {
        Add,
        Clear,
        TrimStartBefore
    }

    private readonly ObservableCollection<T> _data;
    private readonly IDisposable _updatePostTimer;

    private readonly ILogger _logger;
    /// <summary>
    /// This is an int so Interlocked.Exchange can set it exactly once and Volatile.Read can see it
    /// from any thread.
    /// </summary>
    private int _disposeRequested;
    /// <summary>
    /// It is only read and written on the UI thread, which VerifyUiThread checks.
    /// </summary>
    private bool _updateTimerPaused;
    /// <summary>
    /// It is set by the dispose step that runs on the main thread scheduler.
    /// </summary>
    private bool _isDisposed;
    
    public ReadOnlyObservableCollection<T> Data { get; }
    public string? Name { get; init; }
    public int SeriesId { get; init; }

    private bool IsDisposeRequested => Volatile.Read(ref _disposeRequested) != 0;

    protected ChartSeries() : this(Observable.Interval(TimeSpan.FromMilliseconds(250)))
    { }

    private readonly ConcurrentQueue<ChartSeriesActionObject> _queuedActions = new();

    protected ChartSeries(IObservable<long> updateTicks)
    {
        // Construction throws if Ioc.Default has no ILogger registered.
        _logger = Ioc.Default.GetService<ILogger>() 
            ?? throw new Exception("The chart series expects the ILogger to be registered in the community service default Ioc container."); 
        
        _data = [];
        Data = new ReadOnlyObservableCollection<T>(_data);
        
        // Ticks with an empty queue are filtered out before they move to the main thread.
        // Exceptions are caught inside the handler, so the subscription keeps running after a
        // failed flush.
        _updatePostTimer = updateTicks
            .Where(_ => !_queuedActions.IsEmpty)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                try
                {
                    ProcessQueuedActions();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to process queued actions for ChartSeries {SeriesName} ({SeriesId}).", Name, SeriesId);
                }
            });
    }

    public void Add(T value)
    {
        if (IsDisposeRequested)
        {
            return;
        }

        _queuedActions.Enqueue(new ChartSeriesActionObject
        {
            Action = ChartSeriesAction.Add,
            Value = value
        });
    }

    /// <summary>
    /// While paused, new actions still queue but none are applied.
    /// </summary>
    public void PauseUpdateTimer()
    {
        VerifyUiThread();
        _updateTimerPaused = true;
    }

    /// <summary>
    /// This schedules a flush at once instead of waiting for the next tick.
    /// </summary>
    public void ResumeUpdateTimer()
    {
        VerifyUiThread();
        _updateTimerPaused = false;
        
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                ProcessQueuedActions();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to flush queued actions for ChartSeries {SeriesName} ({SeriesId}).", Name, SeriesId);
            }
        });
    }

    private static void VerifyUiThread()
    {
        if (!PlatformServices.Dispatcher.CheckAccess())
        {
            throw new InvalidOperationException("Chart series updates must run on the UI thread.");
        }
    }
    
    /// <summary>
    /// A requested dispose empties the queue, while a pause leaves it intact. The loop checks the
    /// pause again before each item and the dispose request after each dequeue. Actions apply in
    /// the order they were queued, so Add a, Clear, Add b leaves only b.
    /// </summary>
    private void ProcessQueuedActions()
    {
        VerifyUiThread();

        if (_isDisposed || IsDisposeRequested)
        {
            _queuedActions.Clear();
            return;
        }

        if (_updateTimerPaused)
        {
            return;
        }

        while (!_updateTimerPaused && _queuedActions.TryDequeue(out var queuedAction))
        {
            if (IsDisposeRequested)
            {
                _queuedActions.Clear();
                return;
            }

            switch (queuedAction.Action)
            {
                case ChartSeriesAction.Clear:
                    _data.Clear();
                    continue;
                case ChartSeriesAction.Add:
                    // Null values are dropped.
                    if (queuedAction.Value is not null)
                    {
                        _data.Add(queuedAction.Value);
                    }

                    continue;
                case ChartSeriesAction.TrimStartBefore:
                    // Only a leading run is removed. Removal stops at the first item that is not a
                    // DateTimePoint or is not earlier than the cutoff, so later items are kept
                    // even if they are older.
                    while (_data.Count > 0 && _data[0] is DateTimePoint existingPoint && existingPoint.DateTime < queuedAction.Cutoff)
                    {
                        _data.RemoveAt(0);
                    }

                    // Leaving the switch continues the loop, just like the continue statements
                    // above.
                    break;
            }
        }
    }

    /// <summary>
    /// The dispose request is checked before each value, so a dispose during enumeration stops the
    /// remaining values from being queued.
    /// </summary>
    public void AddRange(IEnumerable<T> values)
    {
        foreach (var value in values)
        {
            if (IsDisposeRequested)
            {
                return;
            }

            _queuedActions.Enqueue(new ChartSeriesActionObject
            {
                Action = ChartSeriesAction.Add,
                Value = value
            });
        }
    }

    public void TrimStartBefore(DateTime cutoff)
    {
        if (IsDisposeRequested)
        {
            return;
        }

        _queuedActions.Enqueue(new ChartSeriesActionObject
        {
            Action = ChartSeriesAction.TrimStartBefore,
            Cutoff = cutoff
        });
    }

    public void Clear()
    {
        if (IsDisposeRequested)
        {
            return;
        }

        _queuedActions.Enqueue(new ChartSeriesActionObject
        {
            Action = ChartSeriesAction.Clear
        });
    }

    public void Dispose()
    {
        // Only the first call gets past this check.
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0)
        {
            return;
        }

        _updatePostTimer?.Dispose();

        // The final clearing runs on the main thread scheduler, like every other change to _data.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            try
            {
                _isDisposed = true;
                _queuedActions.Clear();
                _data.Clear();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to dispose of ChartSeries {SeriesName} ({SeriesId}).", Name, SeriesId);
            }
        });
    }

    /// <summary>
    /// Represents one queued operation. Value is read only for Add and Cutoff only for
    /// TrimStartBefore.
    /// </summary>
    private class ChartSeriesActionObject
    {
        public ChartSeriesAction Action { get; init; }
        public T? Value { get; init; }
        public DateTime Cutoff { get; init; }
    }
}
