using System;
using Avalonia.Threading;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// Leading+trailing throttle for plot invalidation. A continuous gesture (scroll-zoom, a held link
/// or reset control, a model reload) on a heavy log model would otherwise mark the plot dirty faster
/// than the render pass can draw — a dropped frame per event. Invalidates immediately (leading edge)
/// while idle, then coalesces bursts into one trailing invalidate at most once per configured
/// interval, so the final pointer/model state is never skipped — it arrives at most one interval late.
/// </summary>
public sealed class PlotInvalidateThrottle
{
    private readonly TimeSpan _minInterval;
    private DispatcherTimer? _trailing;
    private Action? _pending;
    private long _lastRunMs;

    public PlotInvalidateThrottle(TimeSpan minInterval) => _minInterval = minInterval;

    public void Request(Action invalidate)
    {
        long now = Environment.TickCount64;
        // The leading edge runs only while no trailing timer is active, so an invalidate cannot
        // overtake a queued one; interval 50 ms and a gap of 30 ms means it is deferred.
        if (_trailing?.IsEnabled != true && now - _lastRunMs >= (long)_minInterval.TotalMilliseconds)
        {
            _lastRunMs = now;
            invalidate();
            return;
        }

        _pending = invalidate; // coalesce: only the latest pending action survives the window
        if (_trailing == null)
        {
            // Render priority lets the trailing invalidate run alongside the render pass it feeds.
            _trailing = new DispatcherTimer(DispatcherPriority.Render) { Interval = _minInterval };
            _trailing.Tick += OnTrailingTick;
        }
        if (!_trailing.IsEnabled)
            _trailing.Start();
    }

    private void OnTrailingTick(object? sender, EventArgs e)
    {
        _trailing!.Stop();
        if (_pending is { } action)
        {
            _pending = null;
            // The trailing run also resets the clock, so a request right after it is coalesced
            // again instead of running at once.
            _lastRunMs = Environment.TickCount64;
            action();
        }
    }
}
