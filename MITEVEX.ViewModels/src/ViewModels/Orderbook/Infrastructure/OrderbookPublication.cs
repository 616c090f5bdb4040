/*
 * Turns order book snapshots and settings changes into prepared outputs on a background scheduler
 * and applies them on the UI scheduler. Preparations and publications are each spaced by
 * MinimumPublicationInterval. SetMarket, SetSettings and Invalidate bump a revision under one lock
 * and request a preparation timer. Prepare fills a free buffer, runs the prepare delegate outside
 * the lock and parks the result as pending, and Deliver applies it. Tickets turn superseded or
 * reset callbacks into no-ops, and a market generation counter discards results prepared before a
 * reset.
 */
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;

/// <summary>
/// Coalesces high-frequency depth updates away from the source thread and limits UI publication rate.
/// </summary>
internal sealed class OrderbookPublication<TSettings, TOutput> : IDisposable
    where TSettings : class
    where TOutput : class, new()
{
    /// <summary>
    /// Measured from the start of each preparation and from the start of each apply, so a burst of
    /// snapshots yields at most one publication per interval.
    /// </summary>
    public static readonly TimeSpan MinimumPublicationInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Guards all mutable fields; the prepare and apply delegates run outside it so neither the
    /// feed thread nor the UI thread waits on them.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Assigning a new scheduled item disposes the previous one, which cancels it if it has not yet
    /// run.
    /// </summary>
    private readonly SerialDisposable _preparation = new();
    private readonly SerialDisposable _delivery = new();
    private readonly Action<OwnedOrderbookDepth, TSettings, TOutput> _prepare;
    private readonly Action<OwnedOrderbookDepth, TOutput>? _capture;
    private readonly IScheduler _preparationScheduler;
    private readonly IScheduler _uiScheduler;
    private readonly Action<TOutput> _apply;
    private readonly PublicationBuffer[] _depthBuffers = [new(), new()];
    private bool _preparationScheduled;
    /// <summary>
    /// Advanced for each scheduled callback and on reset; a callback holding an older ticket
    /// returns without effect.
    /// </summary>
    private long _preparationTicket;
    private long _deliveryTicket;
    private bool _preparing;
    private DateTimeOffset _nextPreparationAt;
    private DateTimeOffset _nextPublicationAt;
    private OwnedOrderbookDepth? _market;
    private TSettings _settings;
    /// <summary>
    /// Counts input changes; Prepare compares it with _preparedRevision to skip repeat work and
    /// checks it again after preparing.
    /// </summary>
    private long _revision;
    private long _marketGeneration;
    private PublicationBuffer? _applying;
    private PublicationBuffer? _pending;
    private bool _deliveryScheduled;
    private bool _disposed;
    public OrderbookPublication(
        TSettings settings,
        IScheduler preparationScheduler,
        IScheduler uiScheduler,
        Action<OwnedOrderbookDepth, TSettings, TOutput> prepare,
        Action<TOutput> apply,
        Action<OwnedOrderbookDepth, TOutput>? capture = null)
    {
        _settings = settings;
        _preparationScheduler = preparationScheduler;
        _uiScheduler = uiScheduler;
        _prepare = prepare;
        _capture = capture;
        _apply = apply;
    }

    public void SetMarket(OrderBookSnapshot snapshot)
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            // A new copy has Revision 0, so its first Update always reports a change, including
            // the first snapshot after ResetMarket.
            _market ??= new();
            if (!_market.Update(snapshot))
                return;

            _revision++;
            RequestPreparation();
        }
    }

    public void SetSettings(TSettings settings)
    {
        lock (_gate)
        {
            if (_disposed || EqualityComparer<TSettings>.Default.Equals(settings, _settings))
                return;

            _settings = settings;
            _revision++;
            RequestPreparation();
        }
    }

    /// <summary>
    /// Cancels scheduled work but leaves _preparing and _applying alone: a running preparation
    /// finishes and then fails the generation check, and a running apply completes normally.
    /// </summary>
    public void ResetMarket()
    {
        lock (_gate)
        {
            _market = null;
            _pending = null;
            _preparation.Disposable = Disposable.Empty;
            _delivery.Disposable = Disposable.Empty;
            _preparationScheduled = false;
            _deliveryScheduled = false;
            // Invalidate timer callbacks and ticks queued on the UI scheduler.
            _preparationTicket++;
            _deliveryTicket++;
            _nextPreparationAt = DateTimeOffset.MinValue;
            _marketGeneration++;
            _revision++;
        }
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            // Local filter refreshes must regenerate even when the exchange values are unchanged.
            _revision++;
            RequestPreparation();
        }
    }

    /// <summary>
    /// Called with _gate held. At most one preparation is scheduled or running at a time; a running
    /// one requests again in its finally block if the revision moved.
    /// </summary>
    private void RequestPreparation()
    {
        if (_disposed || _market is null || _preparationScheduled || _preparing)
            return;

        var now = _preparationScheduler.Now;
        // Example: next preparation allowed at 100 ms, next publication at 140 ms, now 60 ms, so
        // the delay is 80 ms.
        var delay = (_nextPreparationAt > _nextPublicationAt ? _nextPreparationAt : _nextPublicationAt) - now;
        _preparationScheduled = true;
        var timer = new SingleAssignmentDisposable();
        _preparation.Disposable = timer;
        timer.Disposable = _preparationScheduler.Schedule((this, ++_preparationTicket), TimerDelay(delay), static (_, state) =>
        {
            state.Item1.Prepare(state.Item2);
            return Disposable.Empty;
        });
    }

    /// <summary>
    /// Example: 0.3 ms becomes 1 ms and -20 ms becomes zero.
    /// </summary>
    private static TimeSpan TimerDelay(TimeSpan delay) =>
        delay <= TimeSpan.Zero ? TimeSpan.Zero
            : delay < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : delay;

    private void Prepare(long ticket)
    {
        PublicationBuffer prepared;
        TSettings settings;
        long sourceRevision;
        long marketGeneration;
        lock (_gate)
        {
            if (ticket != _preparationTicket || _preparing)
                return;

            _preparationScheduled = false;
            if (_disposed || _market is null)
                return;

            var now = _preparationScheduler.Now;
            // A slot reserved by Deliver can lie later than this timer, so wait for it.
            if (now < _nextPublicationAt)
            {
                RequestPreparation();
                return;
            }

            // Preparation always uses the current settings. Two output buffers suffice:
            // one may be applied while the other is prepared.
            prepared = AcquireDepthBuffer();
            // With a capture delegate, that delegate receives the live market and the buffer's
            // output, and the buffer's depth is not refreshed; otherwise CopyTo copies the depth,
            // skipping the copy when that buffer already holds this revision.
            if (_capture is null)
                _market.CopyTo(prepared.Depth);
            else
                _capture(_market, prepared.Output);
            // The values captured here give the unlocked work one consistent state;
            // RequestPreparation declines until the finally block clears _preparing.
            _preparing = true;
            _nextPreparationAt = _preparationScheduler.Now + MinimumPublicationInterval;
            settings = _settings;
            sourceRevision = _revision;
            marketGeneration = _marketGeneration;
        }

        try
        {
            // Only one preparation runs at a time, so _preparedRevision is read and written here
            // without the lock.
            if (sourceRevision == _preparedRevision)
                return;

            _prepare(prepared.Depth, settings, prepared.Output);
            _preparedRevision = sourceRevision;
            lock (_gate)
            {
                // A reset or dispose during _prepare makes this result stale.
                if (_disposed || marketGeneration != _marketGeneration)
                    return;

                _pending = prepared;
                if (!_deliveryScheduled)
                    ScheduleDelivery();
            }
        }
        finally
        {
            lock (_gate)
            {
                _preparing = false;
                // A change that arrived while preparing gets its own preparation, no earlier than
                // _nextPreparationAt.
                if (_revision != sourceRevision)
                    RequestPreparation();
            }
        }
    }

    /// <summary>
    /// Called with _gate held. If the publication slot is still in the future, a timer on the
    /// preparation scheduler waits and QueueUiDelivery then hops to the UI scheduler; otherwise
    /// Deliver is queued there directly.
    /// </summary>
    private void ScheduleDelivery()
    {
        _deliveryScheduled = true;
        var schedule = new SingleAssignmentDisposable();
        _delivery.Disposable = schedule;
        var ticket = ++_deliveryTicket;
        var delay = _nextPublicationAt - _preparationScheduler.Now;
        schedule.Disposable = delay > TimeSpan.Zero
            ? Scheduler.Schedule(_preparationScheduler, TimerDelay(delay), () => QueueUiDelivery(ticket))
            : Scheduler.Schedule(_uiScheduler, () => Deliver(ticket));
    }

    /// <summary>
    /// Keeps the same ticket so Deliver accepts it; replacing _delivery disposes the timer that
    /// already fired.
    /// </summary>
    private void QueueUiDelivery(long ticket)
    {
        lock (_gate)
        {
            if (_disposed || ticket != _deliveryTicket || _pending is null)
                return;

            var owner = new SingleAssignmentDisposable();
            _delivery.Disposable = owner;
            owner.Disposable = Scheduler.Schedule(_uiScheduler, () => Deliver(ticket));
        }
    }

    private void Deliver(long ticket)
    {
        PublicationBuffer? prepared;
        lock (_gate)
        {
            if (_disposed || ticket != _deliveryTicket)
                return;

            // The running apply's finally block schedules delivery of whatever is pending, so only
            // the flag is cleared here.
            if (_applying is not null)
            {
                _deliveryScheduled = false;
                return;
            }

            if (_pending is null)
            {
                _deliveryScheduled = false;
                return;
            }

            var now = _preparationScheduler.Now;
            if (now < _nextPublicationAt)
            {
                ScheduleDelivery();
                return;
            }

            prepared = _pending;
            _pending = null;
            _deliveryScheduled = false;
            // Reserve the next publication slot under the same gate. This limits publication
            // to 10 updates/s without blocking any source or UI thread.
            if (prepared is not null)
            {
                _applying = prepared;
                _nextPublicationAt = _preparationScheduler.Now + MinimumPublicationInterval;
            }
        }

        if (prepared is null)
            return;

        try
        {
            // Runs outside the lock, so Prepare can fill the other buffer while the UI applies
            // this one.
            _apply(prepared.Output);
        }
        finally
        {
            lock (_gate)
            {
                _applying = null;
                if (!_disposed && _pending is not null && !_deliveryScheduled)
                    ScheduleDelivery();
            }
        }
    }

    /// <summary>
    /// Called with _gate held. Prefers a buffer that is neither applying nor pending; otherwise it
    /// reuses the pending one and drops its unpublished output. Example: A is applying and B is
    /// pending, so B is returned and _pending is cleared.
    /// </summary>
    private PublicationBuffer AcquireDepthBuffer()
    {
        foreach (var buffer in _depthBuffers)
        {
            if (!ReferenceEquals(buffer, _applying) && !ReferenceEquals(buffer, _pending))
                return buffer;
        }
        foreach (var buffer in _depthBuffers)
        {
            if (!ReferenceEquals(buffer, _applying))
            {
                _pending = null;
                return buffer;
            }
        }
        throw new InvalidOperationException("Both depth buffers have UI readers.");
    }

    /// <summary>
    /// Lies below every value _revision takes, so the first preparation always runs.
    /// </summary>
    private long _preparedRevision = -1;

    private sealed class PublicationBuffer
    {
        public OwnedOrderbookDepth Depth { get; } = new();
        public TOutput Output { get; } = new();
    }

    /// <summary>
    /// Setting _disposed under the lock makes later calls and queued callbacks return early;
    /// disposing the serial disposables cancels timers that have not yet run.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            _pending = null;
            _market = null;
        }
        _preparation.Dispose();
        _delivery.Dispose();
    }
}
