/*
 * Turns left-button drags on a Skia-hosted OxyPlot view into rectangular point selections on a
 * view model that is looked up on each use, and leaves wheel zoom and middle-button pan to an
 * OxyPlot controller bound to just those gestures. Attach must run before input arrives: it stores
 * the plot, overlay and shortcut root, swaps in that controller, hooks pointer events and adds a
 * window-level key handler, all of which Detach undoes. A left press records start points in a
 * private tracker, and moves past a 4-pixel threshold draw a box on the overlay. Release or
 * capture loss hands the normalized rectangle to the view model. Panning and wheel activity switch
 * the view model's interaction mode on, and a 300 ms idle timer switches it off after wheel
 * scrolling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using OxyPlot;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Plot.SkiaHost;
using TEMImage.Shared.UI.Shortcuts;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// Handles Sounding plot selection state, overlay rendering, and interaction wiring.
/// </summary>
public sealed class SoundingPlotSelectionController
{
    /// <summary>
    /// Called on every access through Vm, so each handler re-reads the current view model rather
    /// than holding one.
    /// </summary>
    private readonly Func<ISoundingPlotHostViewModel?> _vmResolver;
    /// <summary>
    /// Holds the in-progress left-button gesture; ResetSelection returns it to its idle values.
    /// </summary>
    private readonly SelectionTracker _selection = new();

    private SkiaPlotView? _plot;
    private PlotSelectionOverlay? _overlay;
    private Control? _shortcutRoot;
    /// <summary>
    /// Id of the middle-button pointer that is panning, or -1 when no pan is active; together with
    /// _wheelInteractionCts it decides when interaction mode may be switched off.
    /// </summary>
    private int _panPointerId = -1;
    /// <summary>
    /// Non-null while a wheel idle timer is pending; each wheel tick replaces it.
    /// </summary>
    private CancellationTokenSource? _wheelInteractionCts;

    // Dragging threshold (pixels) to distinguish between click and drag
    private const double DragThreshold = 4.0;
    // Discard tiny drags to avoid jitter
    private const double MinSelectionSize = 6.0;

    /// <summary>
    /// Window that holds the key handler; being non-null also stops a second registration.
    /// </summary>
    private Window? _shortcutWindow;

    /// <summary>
    /// Creates a controller that resolves the current Sounding plot view model on demand.
    /// </summary>
    /// <param name="vmResolver">Resolver for the current Sounding plot view model.</param>
    public SoundingPlotSelectionController(Func<ISoundingPlotHostViewModel?> vmResolver)
    {
        _vmResolver = vmResolver;
    }

    private ISoundingPlotHostViewModel? Vm => _vmResolver();

    /// <summary>
    /// Attaches the controller to the rendered plot host and overlay.
    /// </summary>
    /// <param name="plot">Skia-backed plot view.</param>
    /// <param name="overlay">Overlay used for selection rendering.</param>
    /// <param name="shortcutRoot">Root control used to track keyboard shortcut focus.</param>
    public void Attach(SkiaPlotView plot, PlotSelectionOverlay overlay, Control shortcutRoot)
    {
        _plot = plot;
        _overlay = overlay;
        _shortcutRoot = shortcutRoot;

        // OxyPlot now reacts only to wheel and middle-button gestures, so left-button input is
        // left to the handlers below.
        _plot.Controller = CreateSelectionController();
        AttachHandlers(_plot);
        // If the root is not yet inside a Window, no key handler is added here.
        AttachKeyboardShortcuts();
    }

    /// <summary>
    /// Detaches all handlers and clears transient interaction state.
    /// </summary>
    public void Detach()
    {
        DetachKeyboardShortcuts();
        if (_plot != null)
        {
            DetachHandlers(_plot);
        }
        CancelWheelInteractionRestore();
        // Switches interaction mode off whether or not a pan or wheel timer was active.
        Vm?.SetInteractionMode(false);
        _panPointerId = -1;
        _plot = null;
        _overlay = null;
        _shortcutRoot = null;
    }

    private static IPlotController CreateSelectionController()
    {
        var controller = new PlotController();
        // Removes OxyPlot's default bindings so that only the two gestures bound next remain.
        controller.UnbindAll();
        controller.BindMouseWheel(PlotCommands.ZoomWheel);
        controller.BindMouseDown(OxyMouseButton.Middle, PlotCommands.PanAt);
        return controller;
    }

    private void AttachKeyboardShortcuts()
    {
        if (_shortcutWindow != null)
        {
            return;
        }

        // The lookup fails before the root is in a visual tree, and the pattern also rejects top
        // levels that are not a Window.
        if (_shortcutRoot == null || TopLevel.GetTopLevel(_shortcutRoot) is not Window window)
        {
            return;
        }

        _shortcutWindow = window;
        // Keys already handled by a focused control don't reach this handler.
        _shortcutWindow.AddHandler(InputElement.KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Bubble, handledEventsToo: false);
        // Registers the root with SelectionShortcutTarget, whose IsTarget check gates
        // OnShortcutKeyDown.
        SelectionShortcutTarget.Track(_shortcutRoot);
    }

    private void DetachKeyboardShortcuts()
    {
        if (_shortcutWindow == null)
        {
            return;
        }

        _shortcutWindow.RemoveHandler(InputElement.KeyDownEvent, OnShortcutKeyDown);
        if (_shortcutRoot != null)
        {
            SelectionShortcutTarget.Untrack(_shortcutRoot);
        }

        _shortcutWindow = null;
    }

    private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        // The handler is window-wide, so it acts only while SelectionShortcutTarget reports this
        // root as the target.
        if (Vm is not { } vm || _shortcutRoot == null || !SelectionShortcutTarget.IsTarget(_shortcutRoot))
        {
            return;
        }

        KeyboardShortcutHandler.TryHandleEnableDisableShortcut(
            e,
            vm.KeyboardShortcuts,
            vm.DisableSelectedCommand,
            vm.EnableSelectedCommand);
    }

    private void AttachHandlers(SkiaPlotView view)
    {
        view.PointerPressed += PlotOnPointerPressed;
        view.PointerMoved += PlotOnPointerMoved;
        // Release is hooked as a routed bubble handler that skips handled events, and
        // DetachHandlers removes it the same way.
        view.AddHandler(InputElement.PointerReleasedEvent, PlotOnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: false);
        view.PointerCaptureLost += PlotOnPointerCaptureLost;
        view.PointerWheelChanged += PlotOnPointerWheelChanged;
    }

    private void DetachHandlers(SkiaPlotView view)
    {
        view.PointerPressed -= PlotOnPointerPressed;
        view.PointerMoved -= PlotOnPointerMoved;
        view.RemoveHandler(InputElement.PointerReleasedEvent, PlotOnPointerReleased);
        view.PointerCaptureLost -= PlotOnPointerCaptureLost;
        view.PointerWheelChanged -= PlotOnPointerWheelChanged;
    }

    private void PlotOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_plot?.Model == null || Vm == null)
        {
            return;
        }

        var point = e.GetCurrentPoint(_plot);
        // OxyPlot's PanAt binding does the panning itself; here the pan pointer is only recorded
        // and a pending wheel timer is cancelled so it cannot end interaction mode mid-pan.
        if (point.Properties.IsMiddleButtonPressed)
        {
            CancelWheelInteractionRestore();
            _panPointerId = e.Pointer.Id;
            Vm.SetInteractionMode(isInteracting: true);
            return;
        }

        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Track a potential selection; overlay activates once the pointer exceeds the drag threshold.
        _selection.PointerDown = true;
        // IsDragging stays false until the threshold is crossed, so a press and release without
        // movement counts as a click.
        _selection.IsDragging = false;
        _selection.Pointer = e.Pointer;
        _selection.PointerId = e.Pointer.Id;
        // Two coordinate spaces are tracked: clamped overlay points for drawing the box and plot
        // points for the view model's hit test.
        _selection.StartOverlay = GetPositionWithinOverlay(e);
        _selection.StartPlot = e.GetPosition(_plot);
        _selection.LastOverlay = _selection.StartOverlay;
        _selection.LastPlot = _selection.StartPlot;

        // Capture keeps move and release events arriving after the pointer leaves the plot.
        e.Pointer.Capture(_plot);
    }

    private void PlotOnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_plot?.Model == null || Vm == null)
        {
            return;
        }

        if (!_selection.PointerDown)
        {
            return;
        }

        if (_selection.PointerId != e.Pointer.Id)
        {
            return;
        }

        var point = e.GetCurrentPoint(_plot);
        // The left button is no longer held, so the gesture is abandoned and the box cleared.
        if (!point.Properties.IsLeftButtonPressed)
        {
            CancelSelection(clearOverlay: true);
            return;
        }

        var current = GetPositionWithinOverlay(e);
        _selection.LastOverlay = current;
        _selection.LastPlot = e.GetPosition(_plot);

        if (!_selection.IsDragging)
        {
            // Example: start (10,10) and current (13,14) give dy = 4, which meets the threshold,
            // so dragging begins.
            if (!HasExceededDragThreshold(current))
            {
                return;
            }

            _selection.IsDragging = true;
        }

        UpdateOverlay(current);
    }

    private void PlotOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A pan release switches the mode off only when no wheel timer is pending; otherwise that
        // timer's callback does it.
        if (_panPointerId == e.Pointer.Id)
        {
            _panPointerId = -1;
            if (_wheelInteractionCts == null)
            {
                Vm?.SetInteractionMode(isInteracting: false);
            }

            return;
        }

        if (!_selection.PointerDown || _selection.PointerId != e.Pointer.Id)
        {
            return;
        }

        // The finally block resets the tracker and releases capture on every path, including the
        // early return when Model or Vm is null.
        try
        {
            if (_plot?.Model == null || Vm == null)
            {
                return;
            }

            if (_selection.IsDragging)
            {
                var end = GetPositionWithinOverlay(e);
                var endPlot = e.GetPosition(_plot);
                FinalizeDragSelection(end, endPlot);
                return;
            }

            // A click without a drag clears the current selection.
            Vm.ClearSelection();
        }
        finally
        {
            // This also clears the box drawn by FinalizeDragSelection once release completes.
            CancelSelection(clearOverlay: true);
        }
    }

    private void PlotOnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Capture loss ends a pan the same way a release does.
        if (_panPointerId != -1)
        {
            _panPointerId = -1;
            if (_wheelInteractionCts == null)
            {
                Vm?.SetInteractionMode(isInteracting: false);
            }
        }

        if (!_selection.PointerDown)
        {
            return;
        }

        if (_selection.IsDragging)
        {
            // A drag cut off by capture loss still commits, using the last tracked positions.
            FinalizeDragSelection(_selection.LastOverlay, _selection.LastPlot);
        }

        CancelSelection(clearOverlay: true);
    }

    private void PlotOnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (_plot?.Model == null || Vm == null)
        {
            return;
        }

        // Each wheel tick restarts the 300 ms timer, so the mode stays on through continuous
        // scrolling.
        Vm.SetInteractionMode(isInteracting: true);
        ScheduleWheelInteractionRestore();
    }

    private void FinalizeDragSelection(Point overlayEnd, Point plotEnd)
    {
        if (_overlay == null)
        {
            return;
        }

        if (!_selection.IsDragging)
        {
            // single click: no selection box
            return;
        }

        var overlayRect = NormalizeRect(_selection.StartOverlay, overlayEnd);
        // The 6-pixel minimum is larger than the 4-pixel drag threshold, so a drag can start and
        // still be rejected: (10,10) to (14,40) gives width 4 and clears the selection.
        if (overlayRect.Width < MinSelectionSize || overlayRect.Height < MinSelectionSize)
        {
            // tiny drag: treat as cancel
            Vm?.ClearSelection();
            return;
        }

        _overlay.DrawBox(overlayRect);

        var plotRect = NormalizeRect(_selection.StartPlot, plotEnd);
        // Comparing with true treats a false result and a missing view model alike.
        if (Vm?.SelectPointsInScreenRect(plotRect) != true)
        {
            Vm?.ClearSelection();
        }

    }

    private void CancelSelection(bool clearOverlay)
    {
        if (clearOverlay)
        {
            _overlay?.Clear();
        }
        ResetSelection();
    }

    private void ResetSelection()
    {
        // Fields are cleared before capture is released, so a PointerCaptureLost raised by
        // Capture(null) finds PointerDown false and returns.
        var pointer = _selection.Pointer;

        _selection.Pointer = null;
        _selection.PointerId = -1;
        _selection.PointerDown = false;
        _selection.IsDragging = false;

        if (pointer is null)
        {
            return;
        }

        pointer.Capture(null);
    }

    private void ScheduleWheelInteractionRestore()
    {
        // Cancelling first leaves only the newest token source as current.
        CancelWheelInteractionRestore();
        var cts = new CancellationTokenSource();
        _wheelInteractionCts = cts;
        // The task is not awaited; cancellation is handled inside it.
        _ = RestoreInteractionAfterWheelIdleAsync(cts);
    }

    private void CancelWheelInteractionRestore()
    {
        _wheelInteractionCts?.Cancel();
        _wheelInteractionCts?.Dispose();
        _wheelInteractionCts = null;
    }

    private async Task RestoreInteractionAfterWheelIdleAsync(CancellationTokenSource cts)
    {
        try
        {
            // Waits for 300 ms of wheel inactivity.
            await Task.Delay(300, cts.Token);
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }

            // Posting keeps the field access and the view-model call on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // A newer wheel tick or a cancel has replaced the field, so this callback does
                // nothing.
                if (!ReferenceEquals(_wheelInteractionCts, cts))
                {
                    return;
                }

                _wheelInteractionCts?.Dispose();
                _wheelInteractionCts = null;

                // Interaction mode stays on while a middle-button pan is still running.
                if (_panPointerId == -1)
                {
                    Vm?.SetInteractionMode(isInteracting: false);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Clears the field only if no newer source has taken its place.
            if (ReferenceEquals(_wheelInteractionCts, cts))
            {
                _wheelInteractionCts = null;
            }
        }
        finally
        {
            // Disposes the source once it is no longer current; while it is still current, the
            // posted callback disposes it.
            if (!ReferenceEquals(_wheelInteractionCts, cts))
            {
                cts.Dispose();
            }
        }
    }

    private void UpdateOverlay(Point overlayPos)
    {
        if (_overlay == null)
        {
            return;
        }

        var overlayRect = NormalizeRect(_selection.StartOverlay, overlayPos);

        _overlay.DrawBox(overlayRect);
    }

    private bool HasExceededDragThreshold(Point current)
    {
        var deltaX = Math.Abs(current.X - _selection.StartOverlay.X);
        var deltaY = Math.Abs(current.Y - _selection.StartOverlay.Y);
        // Movement along either axis alone is enough.
        return deltaX >= DragThreshold || deltaY >= DragThreshold;
    }

    private Point GetPositionWithinOverlay(PointerEventArgs e)
    {
        if (_overlay == null)
        {
            // Without an overlay the position comes from the plot, or from the shortcut root when
            // no plot is attached.
            return _plot == null ? e.GetPosition(_shortcutRoot) : e.GetPosition(_plot);
        }

        var raw = e.GetPosition(_overlay);
        // Clamping keeps the box inside the overlay when the pointer leaves it: with width 300,
        // raw x -20 becomes 0 and 350 becomes 300.
        var clampedX = Math.Clamp(raw.X, 0, _overlay.Bounds.Width);
        var clampedY = Math.Clamp(raw.Y, 0, _overlay.Bounds.Height);
        return new Point(clampedX, clampedY);
    }

    /// <summary>
    /// Builds a rectangle from any two corners: (30,5) and (10,25) give Rect(10,5,20,20).
    /// </summary>
    private static Rect NormalizeRect(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new Rect(
            x,
            y,
            Math.Abs(a.X - b.X),
            Math.Abs(a.Y - b.Y));
    }

    private sealed class SelectionTracker
    {
        public bool PointerDown { get; set; }
        public bool IsDragging { get; set; }
        public Point StartOverlay { get; set; }
        public Point StartPlot { get; set; }
        public Point LastOverlay { get; set; }
        public Point LastPlot { get; set; }
        public IPointer? Pointer { get; set; }
        /// <summary>
        /// -1 means no pointer is being tracked.
        /// </summary>
        public int PointerId { get; set; } = -1;
    }
}
