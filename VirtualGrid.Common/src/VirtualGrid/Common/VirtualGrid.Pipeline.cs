using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;

namespace VirtualGrid.Common;

public partial class VirtualGrid<T, TKey, TRow>
{
    /// <summary>
    /// Toggle commands wait here for the next flush, which applies them in PrepareSimpleSnapshot.
    /// Only the pipeline touches the list, one event at a time.
    /// </summary>
    private readonly List<ToggleGroupCommand> _queuedToggleCommands = [];
    private int _autoFlushScheduled;

    /// <summary>
    /// Source changes (prefiltered, then filtered), toggle commands and flush requests are handled
    /// one at a time on the projection scheduler. A flush hands its prepared update to Rows on the
    /// apply scheduler. A batch of source changes is published by a flush at most _flushInterval
    /// later.
    /// </summary>
    private void SetupPipeline(SourceNotificationState notificationState)
    {
        var changes = _prefilteredChanges
            .Filter(_filterSubject, _filterReapplyRequests)
            .Do(_ => Interlocked.Increment(ref notificationState.Queued))
            .Select(PipelineEvent.FromChangeSet);

        _pipelineSubscriptions.Add(Observable.Merge(
                changes,
                _toggleCommands.Select(PipelineEvent.FromToggleCommands),
                _flushRequests.Select(_ => PipelineEvent.Flush()))
            .ObserveOn(_projectionScheduler)
            .Select(pipelineEvent => HandlePipelineEvent(pipelineEvent, notificationState))
            .Where(update => update is not null)
            .ObserveOn(_applyScheduler)
            .Subscribe(update => _rows.ApplyUpdate(update!)));

        // The initial load was queued while subscribing; readiness and the first publication
        // wait for it.
        ScheduleProjectionReady(notificationState, Interlocked.Read(ref notificationState.Queued));
        Flush();
    }

    private PreparedViewportUpdate<T, TKey>? HandlePipelineEvent(PipelineEvent pipelineEvent, SourceNotificationState notificationState)
    {
        if (_disposed)
            return null;

        switch (pipelineEvent.EventType)
        {
            case PipelineEventType.ChangeSet:
                ProcessSourceChanges(pipelineEvent.ChangeSet!);
                Interlocked.Increment(ref notificationState.Processed);
                ScheduleAutoFlush();
                return null;

            case PipelineEventType.ToggleCommands:
                _queuedToggleCommands.AddRange(pipelineEvent.ToggleCommands!);
                return null;

            default:
                List<ToggleGroupCommand> commands = [.. _queuedToggleCommands];
                _queuedToggleCommands.Clear();
                return PrepareSimpleSnapshot(commands);
        }
    }

    private void ScheduleAutoFlush()
    {
        if (Interlocked.Exchange(ref _autoFlushScheduled, 1) == 1)
            return;

        _projectionScheduler.Schedule(this, _flushInterval, static (_, grid) =>
        {
            Volatile.Write(ref grid._autoFlushScheduled, 0);
            grid.Flush();
            return Disposable.Empty;
        });
    }
}
