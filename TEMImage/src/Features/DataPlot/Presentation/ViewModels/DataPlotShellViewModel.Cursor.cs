/*
 * Keeps a vertical cursor line in step between this shell's two plot panes and the other plots in
 * the shared cursor group, and moves the map's live GPS marker with the cursor. Local pointer
 * input goes through PublishCursor, which throttles and dedupes broadcasts to the group and
 * redraws both panes. Group updates arrive in OnCursorChangedFromOtherPlots, which redraws the
 * same way. Both paths end in QueueLiveGpsUpdate: it publishes at once when it takes ownership and
 * coalesces later positions through a 50 ms dispatcher timer. The ownership flags decide whether
 * this shell may publish or clear the marker, and a relayed cursor hands that ownership away.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Threading;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Presentation.Views;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Events.Events.Map;

namespace TEMImage.Features.DataPlot.Presentation.ViewModels;

public sealed partial class DataPlotShellViewModel
{
    // ==================== CURSOR SYNC ====================
    // Every plot attached to the shared cursor group sees the same cursor
    // intent through _cursorGroup and shows a synchronized vertical cursor
    // line. The same cursor drives the live GPS marker on the map.

    // Throttle (16 ms) and dedupe (1e-9 X delta) constants for cursor updates.
    private const int CursorUpdateMinIntervalMs = 16;
    /// <summary>
    /// Minimum spacing between re-broadcasts to the cursor group when position, active state and
    /// axis are all unchanged; local redraws keep their own timing through
    /// CursorUpdateMinIntervalMs.
    /// </summary>
    private const int CursorBroadcastMinIntervalMs = 16;
    private const double CursorXChangeEpsilon = 1e-09;
    /// <summary>
    /// Longitude and latitude may each differ by up to this much, with an equal sequence, and still
    /// count as the same marker position, so no new event is raised.
    /// </summary>
    private const double LiveGpsCoordinateEpsilon = 0.001;

    /// <summary>
    /// Last local redraw state of both panes, used to skip ShowCursor calls that would repeat the
    /// same X inside the throttle window.
    /// </summary>
    private long _lastCursorUpdateTick;
    private double? _lastCursorUpdateX;
    private bool _lastCursorWasActive;
    /// <summary>
    /// Last state sent to the cursor group, kept apart from the redraw state because incoming group
    /// updates redraw without broadcasting.
    /// </summary>
    private long _lastCursorBroadcastTick;
    private double? _lastCursorBroadcastX;
    private bool _lastCursorBroadcastWasActive;

    /// <summary>
    /// Null until InitializeLiveGpsTracking runs; every use is null-conditional.
    /// </summary>
    private DispatcherTimer? _liveGpsUpdateTimer;
    /// <summary>
    /// Only the newest request survives until the next timer tick; older ones are overwritten.
    /// </summary>
    private PendingLiveGpsRequest _pendingLiveGpsRequest;
    private bool _liveGpsUpdatePending;
    /// <summary>
    /// Set once by DisposeLiveGpsTracking, after which queue and invalidate calls do nothing.
    /// </summary>
    private bool _liveGpsTrackingDisposed;
    /// <summary>
    /// True while this shell is the one publishing the map marker; a relayed cursor state sets it
    /// back to false.
    /// </summary>
    private bool _ownsLiveGps;
    /// <summary>
    /// Last coordinate raised to the map, used to drop repeats that AreCoordinatesClose treats as
    /// equal.
    /// </summary>
    private (double Longitude, double Latitude, long Sequence)? _lastLiveGpsCoordinate;
    /// <summary>
    /// Starts true so the first queued position publishes immediately and no clear is raised before
    /// anything was shown.
    /// </summary>
    private bool _isLiveGpsCleared = true;

    private void InitializeLiveGpsTracking()
    {
        // Each tick calls ProcessPendingLiveGpsUpdate, which stops the timer again once nothing is
        // pending.
        _liveGpsUpdateTimer = new DispatcherTimer(
            LiveGpsUpdateInterval,
            DispatcherPriority.Default,
            OnLiveGpsUpdateTimerTick);
    }

    /// <summary>
    /// Handles cursor changes broadcast from other plots in the same cursor
    /// sync group.
    /// </summary>
    private void OnCursorChangedFromOtherPlots(SharedCursorState state)
    {
        // A relayed state means another plot has taken over the marker, so this shell drops
        // ownership without publishing a clear.
        if (state.IsRelayed)
        {
            RelinquishLiveGpsTracking();
        }

        if (state.IsActive && state.XPosition is { } x)
        {
            // TickCount64 is a 64-bit millisecond counter, so the subtractions below do not wrap.
            var nowTicks = Environment.TickCount64;
            var xChanged = !_lastCursorUpdateX.HasValue
                           || Math.Abs(_lastCursorUpdateX.Value - x) > CursorXChangeEpsilon;

            // Redraws only when X moved more than 1e-9, at least 16 ms passed, or the cursor was
            // hidden; for example two updates at x=5.0 that are 10 ms apart redraw once.
            if (xChanged || (nowTicks - _lastCursorUpdateTick) >= CursorUpdateMinIntervalMs || !_lastCursorWasActive)
            {
                TopDisplay.ShowCursor(x);
                BottomDisplay.ShowCursor(x);
                _lastCursorUpdateTick = nowTicks;
                _lastCursorUpdateX = x;
                _lastCursorWasActive = true;
                // Tells the plot selection the cursor X, keyed by the top display's instance id.
                PlotSelection.NotifyCursorFromViewModel(TopDisplay.InstanceId, x, null);
            }
        }
        else
        {
            TopDisplay.HideCursor();
            BottomDisplay.HideCursor();
            // Resetting the last X makes the next show redraw regardless of the throttle.
            _lastCursorUpdateX = null;
            _lastCursorWasActive = false;
            PlotSelection.NotifyCursorFromViewModel(TopDisplay.InstanceId, null, null);
        }

        // Relayed states leave the marker to its new owner; any other state re-queues it from this
        // shell, and a null X clears it.
        if (!state.IsRelayed)
        {
            QueueLiveGpsUpdate(state.XPosition, state.AxisMode);
        }
    }

    /// <summary>
    /// Broadcast a cursor position from an overlay mouse handler. Pass null
    /// to clear the cursor on all plots in the group.
    /// </summary>
    /// <param name="xPosition">
    /// Data-space X of the cursor; null clears.
    /// </param>
    /// <param name="viewportPosition01">
    /// Viewport-relative position; not used.
    /// </param>
    public void BroadcastCursorPosition(double? xPosition, double? viewportPosition01 = null)
    {
        // The same X serves as the cursor line and as the live GPS position, so the marker follows
        // the pointer.
        PublishCursor(xPosition, xPosition);
    }

    /// <summary>
    /// Hides the cursor line while a drag selection is in progress, while the
    /// live GPS marker keeps following the selection endpoint.
    /// </summary>
    public void HideCursorForSelection(double xPosition)
    {
        // A null cursor hides the line on every plot while the X still drives the live GPS marker.
        PublishCursor(null, xPosition);
    }

    /// <summary>
    /// Publish only the selection endpoint to the map. The cursor
    /// overlay remains hidden so a drag does not draw a vertical line.
    /// </summary>
    public void TrackSelectionOnMap(double xPosition)
    {
        // Bypasses the cursor group completely: only the marker moves, using the currently
        // selected axis mode.
        QueueLiveGpsUpdate(xPosition, ToCursorAxisMode(DisplayHost.SelectedXAxisMode));
    }

    /// <summary>
    /// Shows the cursor again at the pointer once an interval drag has been released.
    /// </summary>
    public void DataClickSelectionMouseEvent(DataPlotDisplayViewModel source, double xPosition, Avalonia.Input.PointerPoint pointer)
    {
        // After a drag is released, the pointer X is broadcast again as a normal cursor.
        BroadcastCursorPosition(xPosition);
    }

    /// <summary>
    /// Broadcasts the local cursor intent to the group, redraws both panes and queues the marker;
    /// the second argument lets the marker position differ from the cursor line.
    /// </summary>
    private void PublishCursor(double? xPosition, double? liveGpsPosition)
    {
        // The group's current state is read first, because both the relayed shortcut and the match
        // check below depend on it.
        var current = _cursorGroup.GetCurrentCursor();

        // When clearing while the group holds an active relayed cursor, both panes show that
        // relayed X instead of hiding it, and nothing is broadcast or queued, so the other plot's
        // marker stays untouched.
        if (xPosition is null
            && current is { IsActive: true, IsRelayed: true, XPosition: { } relayedX })
        {
            TopDisplay.ShowCursor(relayedX);
            BottomDisplay.ShowCursor(relayedX);
            PlotSelection.NotifyCursorFromViewModel(TopDisplay.InstanceId, relayedX, null);
            return;
        }

        var nowTicks = Environment.TickCount64;
        // Counts as changed when going from no X to an X, or when both exist and differ by more
        // than 1e-9; a change to null is caught by isActiveChanged instead.
        var xPositionChanged = (_lastCursorBroadcastX is null && xPosition is not null)
            || (xPosition.HasValue && _lastCursorBroadcastX.HasValue
                && Math.Abs(_lastCursorBroadcastX.Value - xPosition.Value) > CursorXChangeEpsilon);
        var isActiveChanged = (xPosition is not null) != _lastCursorBroadcastWasActive;
        var ourAxisMode = ToCursorAxisMode(DisplayHost.SelectedXAxisMode);
        // Also re-broadcasts whenever the group no longer holds exactly this shell's intent, for
        // example after another plot overwrote it or the axis mode switched.
        var cursorAxisChanged = !CursorGroupMatchesLocalIntent(current, xPosition, ourAxisMode);

        if (isActiveChanged || xPositionChanged || cursorAxisChanged || (nowTicks - _lastCursorBroadcastTick) >= CursorBroadcastMinIntervalMs)
        {
            // The intent carries the selected section and axis mode so
            // CursorGroupMatchesLocalIntent can compare them later.
            _cursorGroup.SetCursor(new CursorIntent(_cursorSourceId, xPosition, Data.SelectedSection, false, ourAxisMode));
            _lastCursorBroadcastTick = nowTicks;
            _lastCursorBroadcastX = xPosition;
            _lastCursorBroadcastWasActive = (xPosition is not null);
        }

        // Local redraw uses the same throttle as incoming updates but does not notify
        // PlotSelection.
        if (xPosition is not null)
        {
            var x = xPosition.Value;
            var xChanged = !_lastCursorUpdateX.HasValue
                           || Math.Abs(_lastCursorUpdateX.Value - x) > CursorXChangeEpsilon;

            if (xChanged || (nowTicks - _lastCursorUpdateTick) >= CursorUpdateMinIntervalMs || !_lastCursorWasActive)
            {
                TopDisplay.ShowCursor(x);
                BottomDisplay.ShowCursor(x);
                _lastCursorUpdateTick = nowTicks;
                _lastCursorUpdateX = x;
                _lastCursorWasActive = true;
            }
        }
        else
        {
            TopDisplay.HideCursor();
            BottomDisplay.HideCursor();
            _lastCursorUpdateX = null;
            _lastCursorWasActive = false;
        }

        // Queued even when xPosition is null, because HideCursorForSelection hides the line but
        // still passes a marker position.
        QueueLiveGpsUpdate(liveGpsPosition, ourAxisMode);
    }

    // True when the shared cursor group already holds exactly this shell's
    // intent (same position, section and axis mode), so no re-broadcast is
    // needed.
    private bool CursorGroupMatchesLocalIntent(
        SharedCursorState? current,
        double? xPosition,
        CursorAxisMode axisMode)
    {
        if (xPosition is null)
        {
            // For a clear, a missing or inactive group state already matches.
            return current is not { IsActive: true };
        }

        // An active intent matches only a non-relayed state whose X is within 1e-9 and whose
        // section and axis mode equal this shell's.
        return current is { IsActive: true, IsRelayed: false }
            && current.Value.XPosition is { } currentX
            && Math.Abs(currentX - xPosition.Value) <= CursorXChangeEpsilon
            && Equals(current.Value.Section, Data.SelectedSection)
            && current.Value.AxisMode == axisMode;
    }

    /// <summary>
    /// Coalescing window for marker updates after the first immediate publish: at most one lookup
    /// and publish per tick.
    /// </summary>
    private static readonly TimeSpan LiveGpsUpdateInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Takes ownership of the live GPS marker and publishes the nearest GPS
    /// position for the cursor, immediately on the first update and
    /// throttled by the live GPS timer afterwards.
    /// </summary>
    private void QueueLiveGpsUpdate(
        double? xPosition,
        CursorAxisMode? sourceAxisMode = null)
    {
        if (_liveGpsTrackingDisposed)
        {
            return;
        }

        // A null, NaN or infinite X cancels pending work and clears the marker if this shell shows
        // one.
        if (xPosition is not { } value || !double.IsFinite(value))
        {
            _liveGpsUpdatePending = false;
            _liveGpsUpdateTimer?.Stop();
            ClearLiveGpsIfNeeded();
            return;
        }

        // Publishes at once when taking ownership or while the marker is cleared; otherwise it
        // throttles. The first hover publishes immediately, and moves within the next 50 ms wait
        // for the timer.
        var publishImmediately = !_ownsLiveGps || _isLiveGpsCleared;
        if (!_ownsLiveGps)
        {
            // New ownership forgets the previous coordinate so the first publish is not deduped
            // away.
            _lastLiveGpsCoordinate = null;
            _isLiveGpsCleared = false;
        }

        _ownsLiveGps = true;
        // A null source mode falls back to the host's selected axis mode.
        var axisMode = ToDataAxisMode(sourceAxisMode);

        if (publishImmediately)
        {
            _liveGpsUpdatePending = false;
            _liveGpsUpdateTimer?.Stop();
            PublishNearestLiveGps(value, axisMode);
            return;
        }

        // The throttled path checks for GPS samples up front and clears the marker instead of
        // scheduling a lookup when there are none.
        if (!DisplayHost.HasLiveGpsSamples)
        {
            _liveGpsUpdatePending = false;
            _liveGpsUpdateTimer?.Stop();
            ClearLiveGpsIfNeeded();
            return;
        }

        // Storing the index version lets the tick discard the request if the GPS index changed in
        // between.
        _pendingLiveGpsRequest = new PendingLiveGpsRequest(xPosition, axisMode, DisplayHost.LiveGpsIndexVersion);
        _liveGpsUpdatePending = true;
        var timer = _liveGpsUpdateTimer;
        // Starting only a stopped timer keeps the running tick phase, so a steady stream of moves
        // still publishes about every 50 ms instead of being pushed back.
        if (timer is not null && !timer.IsEnabled)
        {
            timer.Start();
        }
    }

    private void OnLiveGpsUpdateTimerTick(object? sender, EventArgs e)
    {
        ProcessPendingLiveGpsUpdate();
    }

    /// <summary>
    /// Consumes the single pending request; the timer tick calls this.
    /// </summary>
    internal void ProcessPendingLiveGpsUpdate()
    {
        // An idle timer is stopped so it does not keep ticking with nothing to do.
        if (_liveGpsTrackingDisposed || !_liveGpsUpdatePending)
        {
            _liveGpsUpdateTimer?.Stop();
            return;
        }

        var request = _pendingLiveGpsRequest;
        // Cleared before publishing, so a queue call made during the publish marks new work and
        // keeps the timer alive.
        _liveGpsUpdatePending = false;

        // Lost ownership or a changed GPS index version makes the stored X unreliable, so the
        // marker is cleared; without ownership the clear itself does nothing.
        if (!_ownsLiveGps || request.IndexVersion != DisplayHost.LiveGpsIndexVersion)
        {
            ClearLiveGpsIfNeeded();
        }
        else if (request.XPosition is not { } value
            || !double.IsFinite(value))
        {
            ClearLiveGpsIfNeeded();
        }
        else
        {
            PublishNearestLiveGps(value, request.AxisMode);
        }

        // The timer keeps running only if a newer request arrived during this tick.
        if (!_liveGpsUpdatePending)
        {
            _liveGpsUpdateTimer?.Stop();
        }
    }

    private void PublishNearestLiveGps(double xPosition, XAxisMode axisMode)
    {
        if (!_ownsLiveGps)
        {
            return;
        }

        // The result tuple is longitude, latitude and sequence, in the same order as
        // _lastLiveGpsCoordinate.
        var selection = DisplayHost.FindNearestGpsAtX(xPosition, axisMode);
        // When no GPS sample lies near X, the marker is cleared.
        if (selection is not { } selected)
        {
            ClearLiveGpsIfNeeded();
            return;
        }

        // Skips raising when the same sample at a close position is already shown; a cleared
        // marker is always published again.
        if (_lastLiveGpsCoordinate is { } previous
            && AreCoordinatesClose(previous, selected)
            && !_isLiveGpsCleared)
        {
            return;
        }

        _events.Raise(new PlotCursorLiveGpsPositionChangedEvent(
            selected.Item1,
            selected.Item2,
            selected.Item3,
            false));
        _lastLiveGpsCoordinate = selected;
        _isLiveGpsCleared = false;
    }

    private void ClearLiveGpsIfNeeded()
    {
        // A clear is raised only while this shell owns a visible marker, so repeated calls produce
        // one event.
        if (!_ownsLiveGps || _isLiveGpsCleared)
        {
            return;
        }

        _events.Raise(PlotCursorLiveGpsPositionChangedEvent.Clear());

        _lastLiveGpsCoordinate = null;
        _isLiveGpsCleared = true;
    }

    private void RelinquishLiveGpsTracking()
    {
        // Never publish a clear here: another plot now owns the marker.
        _liveGpsUpdatePending = false;
        _liveGpsUpdateTimer?.Stop();
        _ownsLiveGps = false;
        _lastLiveGpsCoordinate = null;
        // Marked as cleared so that, on regaining ownership, the first update publishes
        // immediately.
        _isLiveGpsCleared = true;
    }

    /// <summary>
    /// Used when the axis mode or data changes: pending and shown positions refer to old
    /// coordinates, but ownership is kept.
    /// </summary>
    private void InvalidateLiveGpsTracking()
    {
        if (_liveGpsTrackingDisposed)
        {
            return;
        }

        _liveGpsUpdatePending = false;
        _liveGpsUpdateTimer?.Stop();
        ClearLiveGpsIfNeeded();
    }

    /// <summary>
    /// Re-queues the marker for this shell's own active cursor after a data reload.
    /// </summary>
    private void ReplayLiveGpsForCurrentCursorIfNeeded()
    {
        // Relayed, inactive and position-less cursors are not replayed.
        if (_cursorGroup.GetCurrentCursor() is not
            {
                IsActive: true,
                IsRelayed: false,
                XPosition: { } position
            } current)
        {
            return;
        }

        // A cursor that belongs to a different section is not replayed.
        if (current.Section != null
            && Data.SelectedSection != null
            && !current.Section.Equals(Data.SelectedSection))
        {
            return;
        }

        QueueLiveGpsUpdate(position, current.AxisMode);
    }

    private void DisposeLiveGpsTracking()
    {
        if (_liveGpsTrackingDisposed)
        {
            return;
        }

        // The flag is set first so any queue call triggered during teardown is ignored.
        _liveGpsTrackingDisposed = true;
        _liveGpsUpdatePending = false;
        _liveGpsUpdateTimer?.Stop();
        ClearLiveGpsIfNeeded();
        // Ownership is dropped only after the clear, because ClearLiveGpsIfNeeded does nothing
        // without ownership.
        _ownsLiveGps = false;
    }

    private static bool AreCoordinatesClose(
        (double Longitude, double Latitude, long Sequence) a,
        (double Longitude, double Latitude, long Sequence) b)
    {
        // A different sequence always counts as a move, even with identical coordinates.
        return a.Sequence == b.Sequence
            && Math.Abs(a.Longitude - b.Longitude) <= LiveGpsCoordinateEpsilon
            && Math.Abs(a.Latitude - b.Latitude) <= LiveGpsCoordinateEpsilon;
    }

    /// <summary>
    /// Instance method because any unlisted or null mode falls back to the host's selected mode.
    /// </summary>
    private XAxisMode ToDataAxisMode(CursorAxisMode? mode)
        => mode switch
        {
            CursorAxisMode.ProfileCoordinate => XAxisMode.ProfileCoordinate,
            CursorAxisMode.StationIndex => XAxisMode.StationIndex,
            CursorAxisMode.GpsTimestamp => XAxisMode.GpsTimestamp,
            _ => DisplayHost.SelectedXAxisMode
        };

    /// <summary>
    /// Every data mode other than StationIndex and GpsTimestamp maps to ProfileCoordinate.
    /// </summary>
    private static CursorAxisMode ToCursorAxisMode(XAxisMode mode)
        => mode switch
        {
            XAxisMode.StationIndex => CursorAxisMode.StationIndex,
            XAxisMode.GpsTimestamp => CursorAxisMode.GpsTimestamp,
            _ => CursorAxisMode.ProfileCoordinate
        };

    /// <summary>
    /// Snapshot of a throttled marker request, tagged with the GPS index version it was made
    /// against.
    /// </summary>
    private readonly record struct PendingLiveGpsRequest(double? XPosition, XAxisMode AxisMode, long IndexVersion);
}
