/*
 * Adds drag selection and a shared cursor line to SkiaPlotView controls through attached
 * properties. Enabling a view gives it a State entry and an overlay in its nearest Grid, then
 * hooks pointer, context-menu, property and model-update events. A left drag draws a rubber-band
 * box, or a full-height band that is mirrored on the other data pane of the same shell. On release
 * it is turned into a data X range or a plot-local rectangle and passed to the shell view model.
 * Hovering sends the data X to the shell and draws cursor lines on every registered overlay in the
 * same window. A right press resets the drag, and a right release opens the nearest container
 * context menu. All views share the static _states map, and every handler first looks up its
 * sender there, so a view does nothing until Activate has registered it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using OxyPlot;
using TEMImage.Features.DataPlot.Presentation.ViewModels;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Plot;
using TEMImage.Shared.UI.Plot.CursorOverlay;
using TEMImage.Shared.UI.Plot.SkiaHost;

namespace TEMImage.Features.DataPlot.Presentation.Views;

/// <summary>
/// Handlers are static and shared by every enabled view in every window; each one works out which
/// view it serves from the event sender and that view's entry in _states.
/// </summary>
public static class PlotSelection
{
    /// <summary>
    /// Setting this to true subscribes to visual-tree attach and detach and activates at once if
    /// the view is already in a tree; setting it to false unsubscribes and deactivates (see the
    /// static constructor).
    /// </summary>
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<SkiaPlotView, bool>("Enabled", typeof(PlotSelection));

    /// <summary>
    /// Name of the overlay element in the visual tree (used to find overlay if it's not a direct child)
    /// </summary>
    public static readonly AttachedProperty<string?> OverlayNameProperty =
        AvaloniaProperty.RegisterAttached<SkiaPlotView, string?>("OverlayName", typeof(PlotSelection));
    
    public static readonly AttachedProperty<string?> SourceKeyProperty =
        AvaloniaProperty.RegisterAttached<SkiaPlotView, string?>("SourceKey", typeof(PlotSelection));

    /// <summary>
    /// One State per activated view. A key is present exactly while the view's input handlers are
    /// attached. Activate returns early for a key already present, and entries are removed only by
    /// Deactivate.
    /// </summary>
    private static readonly Dictionary<SkiaPlotView, State> _states = new();

    /// <summary>
    /// The pointer has to move at least this many overlay pixels on either axis before a press
    /// becomes a drag; a move of (3,3) stays a click, while (4,0) starts a drag.
    /// </summary>
    private const double DragThreshold = 4.0;
    /// <summary>
    /// The smallest extent in pixels a dropped box needs before it is acted on: both axes for a
    /// region, the width alone for an interval.
    /// </summary>
    private const double MinSelectionSize = 6.0;

    public static void SetEnabled(SkiaPlotView element, bool value) => element.SetValue(EnabledProperty, value);
    public static bool GetEnabled(SkiaPlotView element) => element.GetValue(EnabledProperty);

    public static void SetOverlayName(SkiaPlotView element, string? value) => element.SetValue(OverlayNameProperty, value);
    public static string? GetOverlayName(SkiaPlotView element) => element.GetValue(OverlayNameProperty);
    
    public static void SetSourceKey(SkiaPlotView element, string? value) => element.SetValue(SourceKeyProperty, value);

    public static string? GetSourceKey(SkiaPlotView element) => element.GetValue(SourceKeyProperty);

    /// <summary>
    /// Runs once per type; the class handler fires for every SkiaPlotView whose Enabled value
    /// changes.
    /// </summary>
    static PlotSelection()
    {
        EnabledProperty.Changed.AddClassHandler<SkiaPlotView>((pv, e) =>
        {
            // Only a boxed true activates; false or null goes to the teardown branch.
            if (e.NewValue is true)
            {
                pv.AttachedToVisualTree += OnAttachedToVisualTree;
                pv.DetachedFromVisualTree += OnDetachedFromVisualTree;

                // The view is already in a tree, so AttachedToVisualTree will not fire for this
                // insertion and activation has to happen now.
                if (pv.GetVisualRoot() is not null)
                    Activate(pv);
            }
            else
            {
                pv.AttachedToVisualTree -= OnAttachedToVisualTree;
                pv.DetachedFromVisualTree -= OnDetachedFromVisualTree;
                // This also works for a view that was never activated: the unsubscriptions do
                // nothing, and Reset and Remove find no entry.
                Deactivate(pv);
            }
        });
    }

    private static void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not SkiaPlotView pv)
            return;

        if (GetEnabled(pv))
            Activate(pv);
    }

    private static void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not SkiaPlotView pv)
            return;

        // Removing the view from the tree drops its State and disposes its cursor target, so a
        // later re-attach starts from a fresh State.
        Deactivate(pv);
    }

    /// <summary>
    /// The State entry must exist before EnsureOverlay and HookCursorPlotModel run, because both
    /// look the view up in _states and return when it is missing.
    /// </summary>
    private static void Activate(SkiaPlotView plotView)
    {
        if (_states.ContainsKey(plotView))
            return;

        _states[plotView] = new State();

        EnsureOverlay(plotView);

        plotView.PointerMoved += OnPointerMoved;
        plotView.PointerExited += OnPointerExited;
        plotView.PointerCaptureLost += OnPointerCaptureLost;

        plotView.PropertyChanged += OnPlotPropertyChanged;

        // With handledEventsToo the handler still sees presses and releases that the plot view's
        // own controller marks handled. Because it is registered for both tunnel and bubble, the
        // PointerDown and PointerId checks in the handlers make a repeated invocation do nothing.
        plotView.AddHandler(
            InputElement.PointerReleasedEvent,
            OnPointerReleased,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel,
            handledEventsToo: true);

        plotView.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Bubble | RoutingStrategies.Tunnel,
            handledEventsToo: true);

        plotView.AddHandler(Control.ContextRequestedEvent, OnContextRequested, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, handledEventsToo: true);

        // Subscribes to the model's Updated event so the cursor overlay is redrawn after the plot
        // re-renders.
        HookCursorPlotModel(plotView, _states[plotView]);

        // bind overlay later (after overlay exists in the tree)
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => RefreshCursorTarget(plotView),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private static void Deactivate(SkiaPlotView plotView)
    {
        plotView.PointerMoved -= OnPointerMoved;
        plotView.PointerExited -= OnPointerExited;
        plotView.PointerCaptureLost -= OnPointerCaptureLost;
        plotView.PropertyChanged -= OnPlotPropertyChanged;

        plotView.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        plotView.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        plotView.RemoveHandler(Control.ContextRequestedEvent, OnContextRequested);

        // Reset has to run before Remove because it reads the State to release capture and clear
        // both overlays. The overlay element itself stays in its Grid.
        Reset(plotView, clearOverlay: true);
        if (_states.Remove(plotView, out var state))
        {
            UnhookCursorPlotModel(state);
            state.CursorTarget?.Dispose();
        }
    }

    /// <summary>
    /// A new model gets the Updated hook moved to it. A change of model, bounds or visibility makes
    /// the cursor target lay itself out again.
    /// </summary>
    private static void OnPlotPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (sender is not SkiaPlotView plotView || !_states.TryGetValue(plotView, out var state))
            return;

        if (e.Property == SkiaPlotView.ModelProperty)
            HookCursorPlotModel(plotView, state);

        if (e.Property == SkiaPlotView.ModelProperty ||
            e.Property == Visual.BoundsProperty ||
            e.Property == Visual.IsVisibleProperty)
        {
            RefreshCursorTarget(plotView);
        }
    }

    private static void HookCursorPlotModel(SkiaPlotView plotView, State state)
    {
        // ActualModel is preferred over Model. When the same model is already hooked, the method
        // returns without subscribing a second time.
        var model = plotView.ActualModel ?? plotView.Model;
        if (ReferenceEquals(state.CursorPlotModel, model))
            return;

        UnhookCursorPlotModel(state);
        state.CursorPlotModel = model;

        if (model is not null)
            model.Updated += OnCursorPlotModelUpdated;
    }

    private static void UnhookCursorPlotModel(State state)
    {
        if (state.CursorPlotModel is null)
            return;

        state.CursorPlotModel.Updated -= OnCursorPlotModelUpdated;
        state.CursorPlotModel = null;
    }

    /// <summary>
    /// The sender is the model that re-rendered. Every state hooked to that model has its cursor
    /// refresh deferred, so a model shared by several views refreshes all of them.
    /// </summary>
    private static void OnCursorPlotModelUpdated(object? sender, EventArgs e)
    {
        foreach (var (_, state) in _states)
        {
            if (ReferenceEquals(state.CursorPlotModel, sender))
                state.CursorTarget?.RefreshDeferred();
        }
    }

    /// <summary>
    /// Creates the cursor target lazily on first use. A new target starts from the display view
    /// model's CursorXPosition, so a pane that appears late shows the current cursor; otherwise it
    /// starts hidden. A target that already exists is only refreshed.
    /// </summary>
    private static void RefreshCursorTarget(SkiaPlotView plotView)
    {
        if (!_states.TryGetValue(plotView, out var st) || plotView.GetVisualRoot() is null)
            return;

        EnsureOverlay(plotView);

        if (st.Overlay is not { } overlay)
            return;

        // This is read before the ??= so the code can tell whether this call created the target.
        var created = st.CursorTarget is null;
        st.CursorTarget ??= new PlotCursorOverlayTarget(plotView, overlay);

        if (!created)
        {
            st.CursorTarget.Refresh();
            return;
        }

        if (plotView.DataContext is DataPlotDisplayViewModel dataPlotVm &&
            dataPlotVm.CursorXPosition is { } initialX)
        {
            st.CursorTarget.Show(initialX, null);
        }
        else
        {
            st.CursorTarget.Hide();
        }
    }

    /// <summary>
    /// A right press cancels any pending drag. A left press on a pane under a shell records the
    /// start point in both coordinate spaces and captures the pointer, so moves and the release
    /// keep arriving after the pointer leaves the view.
    /// </summary>
    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not SkiaPlotView pv || pv.Model is null)
            return;

        EnsureOverlay(pv);

        var point = e.GetCurrentPoint(pv);

        if (point.Properties.IsRightButtonPressed)
        {
            Reset(pv, clearOverlay: true);
            return;
        }

        var shell = FindShellVm(pv);
        if (shell is null)
            return;

        if (!point.Properties.IsLeftButtonPressed)
            return;

        if (!_states.TryGetValue(pv, out var st))
            return;

        // A press that arrives while a press is already tracked is ignored, whether it is a second
        // button or a repeat invocation, so the recorded start point is kept.
        if (st.PointerDown)
            return;

        st.PointerDown = true;
        st.IsDragging = false;

        st.Pointer = e.Pointer;
        st.PointerId = e.Pointer.Id;

        // Overlay coordinates, clamped into the overlay, drive the drag threshold and the box
        // drawing. Plot coordinates are used to convert to the data axis.
        st.StartOverlay = GetPosWithinOverlay(st.Overlay, pv, e);
        st.StartPlot = e.GetPosition(pv);

        st.LastOverlay = st.StartOverlay;
        st.LastPlot = st.StartPlot;

        e.Pointer.Capture(pv);

        // A null x hides the hover lines. When the visual root is not a Window the cast yields
        // null, and every registered overlay is hidden.
        UpdateCursorOverlaysForWindow(pv.GetVisualRoot() as Window, null, null);

        if (pv.DataContext is DataPlotDisplayViewModel)
        {
            st.SelectionShell = shell;
            st.OtherPane = FindOtherPane(pv, shell);
            if (st.OtherPane is { } otherPv)
                EnsureOverlay(otherPv);

            // Starting a selection at a mappable X hands that X to the shell. When the press
            // cannot be mapped (no model, no axis, or a non-finite inverse), the shared cursor is
            // cleared instead.
            if (TryGetDataX(pv, st.StartPlot, out var startX))
                shell.HideCursorForSelection(startX);
            else
                shell.BroadcastCursorPosition(null, null);
        }

        if (e.Source is Control origin)
            RefreshContextMenuForHost(origin);
        else
            RefreshContextMenuForHost(pv);
    }

    /// <summary>
    /// Has two modes: drag tracking for the pointer that pressed, and hover broadcasting for any
    /// other movement.
    /// </summary>
    private static void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not SkiaPlotView pv)
            return;

        if (_states.TryGetValue(pv, out var st) && st.PointerDown && st.PointerId == e.Pointer.Id)
        {
            // X is clamped into the plot area first, so dragging past an edge keeps sending the
            // boundary's data value to the map.
            if (st.SelectionShell is { } selectionShell && TryGetDataX(pv, WithinPlotArea(pv, e.GetPosition(pv)), out var selX))
                selectionShell.TrackSelectionOnMap(selX);

            var curOverlay = GetPosWithinOverlay(st.Overlay, pv, e);

            // Once the threshold is crossed, IsDragging stays true until Reset, even if the
            // pointer comes back near the start.
            if (!st.IsDragging && Exceeded(curOverlay, st.StartOverlay))
                st.IsDragging = true;

            if (st.IsDragging)
            {
                st.LastOverlay = curOverlay;
                st.LastPlot = e.GetPosition(pv);

                // Start (50,40) with current (20,60) gives Rect(20,40,30,20), whichever way the
                // drag goes.
                var boxOverlay = Normalize(st.StartOverlay, curOverlay);

                // Interval selection spans the full plot height
                var intervalSelection = IsIntervalSelection(pv, e.KeyModifiers);
                if (intervalSelection && st.Overlay is { } limitOverlay)
                {
                    // Y becomes zero and the height becomes the overlay's full height; the clamp
                    // below then replaces the vertical extent with the plot area's top and bottom.
                    boxOverlay = new Rect(boxOverlay.X, 0, boxOverlay.Width, limitOverlay.Bounds.Height);
                    DrawBandOnOtherPane(pv, st);
                }
                else
                    ClearBandOnOtherPane(st);

                // clamp the band into this pane's plot area right before
                // drawing, so it can never poke past the x-range
                if (st.Overlay is { } cOverlay && PlotAreaIn(pv, cOverlay) is { } dragPlotArea)
                    boxOverlay = ClampToPlotArea(boxOverlay, dragPlotArea, intervalSelection);

                if (st.Overlay is { } o)
                    o.DrawBox(boxOverlay);
            }
        }
        else
        {
            // Hover path: the overlay is located or created before drawing, because it may not
            // have existed when the view was activated.
            EnsureOverlay(pv);

            var viewModel = FindShellVm(pv);
            if (viewModel is not null && pv.DataContext is DataPlotDisplayViewModel)
            {
                var model = pv.ActualModel;
                var p = e.GetPosition(pv);
                var xAxis = model?.DefaultXAxis;
                var xBeforeSnap = xAxis?.InverseTransform(p.X);
                // This is the fraction across the plot area, clamped to 0..1, and is sent with the
                // data X.
                var vpX = GetViewportPosition01(model, p.X);

                // Only a finite data X is shown and broadcast. Otherwise the lines are hidden
                // locally and nothing goes to the shell.
                if (xBeforeSnap is { } xRaw && double.IsFinite(xRaw))
                {
                    UpdateCursorOverlaysForWindow(pv.GetVisualRoot() as Window, xRaw, vpX);
                    viewModel.BroadcastCursorPosition(xRaw, vpX);
                }
                else
                {
                    UpdateCursorOverlaysForWindow(pv.GetVisualRoot() as Window, null, vpX);
                }
            }
        }
    }

    private static void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not SkiaPlotView pv || pv.Model is null)
            return;

        var point = e.GetCurrentPoint(pv);
        var kind = point.Properties.PointerUpdateKind;

        // Right button-release opens the context menu (right-press resets the pending drag).
        if (kind.HasFlag(PointerUpdateKind.RightButtonReleased))
        {
            Reset(pv, clearOverlay: true);
            var origin = e.Source as Control ?? pv;
            var host = FindContextMenu(origin) ?? FindContextMenu(pv);
            var cm = host?.ContextMenu;
            if (cm is not null)
            {
                cm.PlacementTarget = host;
                // Opening is posted at Input priority so it runs after the current release has
                // been processed; Handled stops further routing of the release.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => cm.Open(host), Avalonia.Threading.DispatcherPriority.Input);
                e.Handled = true;
            }
            return;
        }

        // Ignores releases from other pointers, and releases with no tracked press, such as a
        // repeat invocation after Reset.
        if (!_states.TryGetValue(pv, out var st) || !st.PointerDown || st.PointerId != e.Pointer.Id)
            return;

        var shell = FindShellVm(pv);
        if (shell is null)
        {
            Reset(pv, clearOverlay: true);
            return;
        }

        // Searches the view's ancestors, not the view itself, and throws InvalidOperationException
        // when none carries a DataPlotDisplayViewModel. It runs for clicks as well as drags.
        var sourceVm = ResolveSourceViewModel(pv);

        if (st.IsDragging)
        {
            var endOverlay = GetPosWithinOverlay(st.Overlay, pv, e);
            var endPlot = e.GetPosition(pv);

            // decide rectangle selection from the overlay-local bounds (stable)
            Rect? droppedSelection = null;
            // When there is an overlay, the size test uses clamped overlay coordinates and both
            // axes must reach MinSelectionSize. Without one, either axis is enough. In both cases
            // the kept rectangle is in plot coordinates.
            if (st.Overlay is not null)
            {
                var r = Normalize(st.StartOverlay, endOverlay);
                // A 10×5 overlay box fails here because its height is below 6, so no region is
                // selected.
                if (r.Width >= MinSelectionSize && r.Height >= MinSelectionSize)
                {
                    // selection rect is plot-local
                    droppedSelection = Normalize(st.StartPlot, endPlot);
                }
            }
            else
            {
                if (Math.Abs(endPlot.X - st.StartPlot.X) >= MinSelectionSize ||
                    Math.Abs(endPlot.Y - st.StartPlot.Y) >= MinSelectionSize)
                {
                    droppedSelection = Normalize(st.StartPlot, endPlot);
                }
            }

            st.Overlay?.Clear();
            ClearBandOnOtherPane(st);

            // Holding Ctrl adds to the existing selection instead of replacing it.
            var additive = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var plotArea = PlotAreaIn(pv, pv);
            // The interval mode is evaluated with the modifiers held at release time, so it can
            // differ from the mode that was drawn during the drag.
            if (IsIntervalSelection(pv, e.KeyModifiers))
            {
                // The dragged rectangle is clamped into the plot area at full height, so only its
                // width is checked. Its edges are then mapped to a data X range.
                var rect = SelectedPart(Normalize(st.StartPlot, endPlot), plotArea, interval: true);
                if (rect.Width >= MinSelectionSize && TryGetXRange(pv, rect, out var minX, out var maxX))
                {
                    shell.SelectStationsInInterval(sourceVm, minX, maxX, additive);
                    // After the interval is selected, the release point's data X is also passed to
                    // the shell as a click event.
                    if (e.GetCurrentPoint(pv) is { } ptr && TryGetDataX(pv, ptr.Position, out var relX))
                        shell.DataClickSelectionMouseEvent(sourceVm, relX, ptr);
                }
            }
            else if (droppedSelection is { } selectionR)
            {
                // clamp the rubber band into this pane's plot area
                var rect = SelectedPart(selectionR, plotArea, interval: false);
                // The region is clamped into the plot area, which can shrink it below the minimum
                // on either axis and cancel the selection.
                if (rect.Width >= MinSelectionSize && rect.Height >= MinSelectionSize)
                    shell.SelectStationsInRegion(sourceVm, rect, additive);
            }
        }
        else
        {
            // simple click: clear selections unless Ctrl is held
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
                shell.DisplayHost.ClearSelections();
        }

        // refresh menu availability
        var endSource = e.Source as Control ?? pv;
        // Runs at Background priority, after pending higher-priority dispatcher work, so the menu
        // is rebuilt once the selection calls above have taken effect.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => RefreshContextMenuForHost(endSource),
            Avalonia.Threading.DispatcherPriority.Background);
        
        // Under capture the release can fall outside the view's own bounds; in that case the
        // shared cursor is cleared.
        if (!new Rect(pv.Bounds.Size).Contains(e.GetPosition(pv)) 
            && pv.DataContext is DataPlotDisplayViewModel)
        {
            shell.BroadcastCursorPosition(null, null);
        }

        // Reset comes last; it releases capture and clears the overlay and the band on the other
        // pane.
        Reset(pv, clearOverlay: true);
    }

    /// <summary>The other data-viewer pane that belongs to the same shell.</summary>
    private static SkiaPlotView? FindOtherPane(SkiaPlotView pv, DataPlotShellViewModel shell)
        => _states.Keys.FirstOrDefault(other =>
            !ReferenceEquals(other, pv)
            && other.DataContext is DataPlotDisplayViewModel
            && ReferenceEquals(FindShellVm(other), shell));

    /// <summary>Full-plot-height band, spanning the current X drag, drawn on
    /// the other pane's overlay (mapped through that pane's X axis).</summary>
    private static void DrawBandOnOtherPane(SkiaPlotView pv, State st)
    {
        // Nothing is drawn when there is no other pane, no State for it, or no overlay on it.
        if (st.OtherPane is not { } other
            || !_states.TryGetValue(other, out var otherState)
            || otherState.Overlay is not { } overlay)
            return;

        // Both drag ends are mapped to data X on this pane and then projected through the other
        // pane's X axis into its overlay. If any step fails, the other overlay is cleared instead
        // of keeping a stale band.
        var otherXAxis = other.ActualModel?.DefaultXAxis;
        if (otherXAxis is null
            || !TryGetDataX(pv, st.StartPlot, out var x0)
            || !TryGetDataX(pv, st.LastPlot, out var x1)
            || other.TranslatePoint(new Point(otherXAxis.Transform(x0), 0), overlay) is not { } ox0
            || other.TranslatePoint(new Point(otherXAxis.Transform(x1), 0), overlay) is not { } ox1)
        {
            overlay.Clear();
            return;
        }

        // If ox0 is 120 and ox1 is 80, this gives Rect(80,0,40,H).
        var boxRaw = new Rect(Math.Min(ox0.X, ox1.X), 0, Math.Abs(ox1.X - ox0.X), overlay.Bounds.Height);

        // clamp the band into the other pane's plot area
        var plotArea = PlotAreaIn(other, overlay) ?? new Rect(overlay.Bounds.Size);
        var boxClamped = ClampToPlotArea(boxRaw, plotArea, fullHeight: true);

        overlay.DrawBox(boxClamped);
    }

    /// <summary>
    /// Returns the model's plot area translated into target's coordinates. It returns null when
    /// there is no model, when the area has no width or height, or when either corner cannot be
    /// translated.
    /// </summary>
    private static Rect? PlotAreaIn(SkiaPlotView pv, Visual target)
    {
        var model = pv.ActualModel;
        if (model is null)
            return null;

        var a = model.PlotArea;
        if (a.Width <= 0 || a.Height <= 0)
            return null;

        if (pv.TranslatePoint(new Point(a.Left, a.Top), target) is not { } p0 ||
            pv.TranslatePoint(new Point(a.Right, a.Bottom), target) is not { } p1)
            return null;

        return new Rect(p0, p1);
    }

    /// <summary>Clamps a rect into a plot area, optionally spanning its full
    /// height (used for intervals).</summary>
    internal static Rect ClampToPlotArea(Rect box, Rect plotArea, bool fullHeight)
    {
        // Box 30..200 against an area of 50..180 gives x0 50, x1 180 and width 130. A box entirely
        // left of the area collapses to zero width at the left edge.
        var x0 = Math.Clamp(box.Left, plotArea.Left, plotArea.Right);
        var x1 = Math.Clamp(box.Right, plotArea.Left, plotArea.Right);
        var y0 = fullHeight ? plotArea.Top : Math.Clamp(box.Top, plotArea.Top, plotArea.Bottom);
        var y1 = fullHeight ? plotArea.Bottom : Math.Clamp(box.Bottom, plotArea.Top, plotArea.Bottom);

        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>
    /// Resolves the selection to act on from a drag: the dragged rect clamped
    /// into the pane's plot area, or the rect itself when the area is unknown.
    /// </summary>
    internal static Rect SelectedPart(Rect drag, Rect? plotArea, bool interval)
        => plotArea is { } pa ? ClampToPlotArea(drag, pa, interval) : drag;

    /// <summary>Clamps a point's x into the pane's plot area (so a cursor that
    /// just left — or was never over — this pane maps onto its boundary).</summary>
    private static Point WithinPlotArea(SkiaPlotView pv, Point position)
    {
        // Without a plot area, the position is returned unchanged.
        if (PlotAreaIn(pv, pv) is not { } a)
            return position;

        return new Point(Math.Clamp(position.X, a.Left, a.Right), position.Y);
    }

    private static void ClearBandOnOtherPane(State st)
    {
        if (st.OtherPane is { } other
            && _states.TryGetValue(other, out var otherState)
            && otherState.Overlay is { } overlay)
            overlay.Clear();
    }

    /// <summary>
    /// Gives NaN when the model or axis is missing, and returns false for any non-finite result.
    /// </summary>
    private static bool TryGetDataX(SkiaPlotView pv, Point position, out double x)
    {
        var dataX = pv.ActualModel?.DefaultXAxis?.InverseTransform(position.X);
        x = dataX ?? double.NaN;
        return double.IsFinite(x);
    }

    /// <summary>
    /// Panes without a display view model never select by interval; otherwise the view model
    /// decides, given whether Shift is held.
    /// </summary>
    private static bool IsIntervalSelection(SkiaPlotView pv, KeyModifiers modifiers)
        => pv.DataContext is DataPlotDisplayViewModel vm
           && vm.SelectsByInterval(modifiers.HasFlag(KeyModifiers.Shift));

    /// <summary>
    /// Returns false when either edge maps to a non-finite value or both edges map to the same
    /// value, which is the case for a zero-width rectangle.
    /// </summary>
    private static bool TryGetXRange(SkiaPlotView pv, Rect plotRect, out double minX, out double maxX)
    {
        minX = maxX = double.NaN;

        var xAxis = pv.ActualModel?.DefaultXAxis;
        if (xAxis is null)
            return false;

        var left = xAxis.InverseTransform(plotRect.Left);
        var right = xAxis.InverseTransform(plotRect.Right);
        if (!double.IsFinite(left) || !double.IsFinite(right) || left == right)
            return false;

        minX = Math.Min(left, right);
        maxX = Math.Max(left, right);
        return true;
    }

    /// <summary>
    /// The hover lines are always hidden. The shell cursor broadcast and the overlay clear are
    /// skipped while a press is tracked, because a captured drag goes on outside the view.
    /// </summary>
    private static void OnPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not SkiaPlotView pv || pv.Model is null)
            return;

        var shell = FindShellVm(pv);

        // clear hover indicators
        UpdateCursorOverlaysForWindow(pv.GetVisualRoot() as Window, null, null);

        // only reset cursor position if we're not in the middle of a drag
        bool isDragging = _states.TryGetValue(pv, out var st) && st.PointerDown;
        if (shell is not null && pv.DataContext is DataPlotDisplayViewModel && !isDragging)
        {
            shell.BroadcastCursorPosition(null, null);
        }

        // st is null when the view is not registered.
        if (st is null || isDragging)
            return;

        st.Overlay?.Clear();
    }

    /// <summary>
    /// Losing capture during a tracked press abandons the drag and refreshes the menu state.
    /// </summary>
    private static void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (sender is not SkiaPlotView pv)
            return;

        // Reset clears PointerDown before it releases capture, so the capture loss that Reset
        // causes itself returns here.
        if (!_states.TryGetValue(pv, out var st) || !st.PointerDown)
            return;

        RefreshContextMenuForHost(pv);

        Reset(pv, clearOverlay: true);
    }

    private static void Reset(SkiaPlotView pv, bool clearOverlay)
    {
        if (!_states.TryGetValue(pv, out var st))
            return;

        // The fields are cleared before capture is released, so any capture-lost handling that
        // follows sees no active press.
        var pointer = st.Pointer;
        st.Pointer = null;
        st.PointerId = -1;
        st.PointerDown = false;
        st.IsDragging = false;
        st.SelectionShell = null;

        pointer?.Capture(null);

        if (clearOverlay)
        {
            st.Overlay?.Clear();
            ClearBandOnOtherPane(st);
        }
        // OtherPane is cleared only after ClearBandOnOtherPane, which reads it to find the band to
        // erase.
        st.OtherPane = null;
    }

    private static Rect Normalize(Point a, Point b)
    {
        var x0 = Math.Min(a.X, b.X);
        var y0 = Math.Min(a.Y, b.Y);
        var x1 = Math.Max(a.X, b.X);
        var y1 = Math.Max(a.Y, b.Y);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    private static bool Exceeded(Point cur, Point start)
        => Math.Abs(cur.X - start.X) >= DragThreshold || Math.Abs(cur.Y - start.Y) >= DragThreshold;

    /// <summary>
    /// Clamps to the overlay's bounds: with an overlay 300 wide, X -15 becomes 0 and X 320 becomes
    /// 300. Without an overlay, the raw position relative to the fallback is used.
    /// </summary>
    private static Point GetPosWithinOverlay(PlotSelectionOverlay? overlay, Visual fallback, PointerEventArgs e)
    {
        if (overlay is null)
            return e.GetPosition(fallback);

        var p = e.GetPosition(overlay);
        var w = Math.Clamp(p.X, 0, overlay.Bounds.Width);
        var h = Math.Clamp(p.Y, 0, overlay.Bounds.Height);
        return new Point(w, h);
    }

    /// <summary>
    /// Returns the nearest ancestor, not the view itself, whose DataContext is the shell view
    /// model, or null when there is none.
    /// </summary>
    private static DataPlotShellViewModel? FindShellVm(Visual v)
    {
        foreach (var a in v.GetVisualAncestors())
        {
            if (a is Control c && c.DataContext is DataPlotShellViewModel vm)
                return vm;
        }

        return null;
    }

    private static DataPlotDisplayViewModel ResolveSourceViewModel(SkiaPlotView pv)
    {
        foreach (var a in pv.GetVisualAncestors())
        {
            if (a is Control c && c.DataContext is DataPlotDisplayViewModel vm)
                return vm;
        }

        throw new InvalidOperationException("Could not find DataPlotDisplayViewModel in visual tree");
    }

    /// <summary>
    /// Cancels any drag and opens the nearest container menu synchronously, marking the request
    /// handled.
    /// </summary>
    private static void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not SkiaPlotView pv)
            return;

        Reset(pv, clearOverlay: true);

        var origin = e.Source as Control ?? pv;

        // find the nearest ancestor that actually has a ContextMenu (the container border)
        var host = FindContextMenu(origin) ?? FindContextMenu(pv);
        var cm = host?.ContextMenu;
        if (cm is null)
            return;

        // let the framework compute the pointer position, but we pass the host anyway
        cm.PlacementTarget = host;
        cm.Open(host);
        e.Handled = true;
    }

    /// <summary>
    /// Returns the nearest ancestor with a non-blank container key; its ContextMenu may still be
    /// null, so callers check it.
    /// </summary>
    private static Control? FindContextMenu(Control start)
        => start.GetVisualAncestors()
                .OfType<Control>()
                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(ContextMenuContainer.GetKey(c)));

    /// <summary>
    /// Uses the same search as FindContextMenu, and returns without change when no keyed ancestor
    /// exists.
    /// </summary>
    private static void RefreshContextMenuForHost(Control start)
    {
        var host = start.GetVisualAncestors()
                        .OfType<Control>()
                        .FirstOrDefault(c => !string.IsNullOrWhiteSpace(ContextMenuContainer.GetKey(c)));
        if (host is null)
            return;

        // Force the container binding to re-evaluate
        var key = ContextMenuContainer.GetKey(host);
        if (string.IsNullOrWhiteSpace(key))
            return;

        // This triggers AttachedProperty change → container rebuilds → menu state refreshes
        ContextMenuContainer.SetKey(host, null);
        ContextMenuContainer.SetKey(host, key);
    }

    /// <summary>
    /// With a plot area at Left 40 and Width 400, screenX 240 gives 0.5, and screenX 10 gives
    /// -0.075, which is clamped to 0.
    /// </summary>
    private static double? GetViewportPosition01(PlotModel? model, double screenX)
    {
        if (model is null || !double.IsFinite(screenX))
            return null;

        var r = model.PlotArea;
        if (!double.IsFinite(r.Left) || !double.IsFinite(r.Width) || r.Width <= 0)
            return null;

        return Math.Clamp((screenX - r.Left) / r.Width, 0, 1);
    }
    /// <summary>
    /// Looks up the first registered display pane with a matching InstanceId and updates the
    /// overlays in its window. If there is no match, or the root is not a Window, nothing is drawn,
    /// unlike the null-window case below.
    /// </summary>
    internal static void NotifyCursorFromViewModel(
        string instanceId,
        double? xPosition,
        double? viewportPosition01)
    {
        Window? targetWindow = null;

        foreach (var (pv, _) in _states)
        {
            if (pv.DataContext is DataPlotDisplayViewModel vm &&
                vm.InstanceId == instanceId)
            {
                targetWindow = pv.GetVisualRoot() as Window;
                break;
            }
        }

        if (targetWindow is null)
            return;

        UpdateCursorOverlaysForWindow(targetWindow, xPosition, viewportPosition01);
    }

    /// <summary>
    /// Shows or hides the cursor line on every registered plot overlay of the
    /// given window (of all windows when no window is given).
    /// </summary>
    private static void UpdateCursorOverlaysForWindow(
        Window? targetWindow,
        double? xPosition,
        double? viewportPosition01)
    {
        // A null targetWindow matches every registered view.
        foreach (var (pv, state) in _states)
        {
            // Only update overlays that belong to this window (if targetWindow is specified)
            if (targetWindow is null || pv.GetVisualRoot() as Window == targetWindow)
            {
                EnsureOverlay(pv);
                if (state.Overlay is null)
                    continue;

                // The cursor target is created on demand, so overlays that RefreshCursorTarget has
                // not reached still show the line.
                state.CursorTarget ??= new PlotCursorOverlayTarget(pv, state.Overlay);

                if (xPosition is null)
                {
                    state.CursorTarget.Hide();
                }
                else
                {
                    state.CursorTarget.Show(xPosition.Value, viewportPosition01);
                }
            }
        }
    }

    /// <summary>
    /// Finds or creates the overlay element for each plot host, since the visual tree is different for each host.
    /// </summary>
    private static void EnsureOverlay(SkiaPlotView pv)
    {

        // Keeps the current overlay while it is still in a visual tree; a detached one causes a
        // new search or a new overlay.
        if (!_states.TryGetValue(pv, out var st))
            return;

        if (st.Overlay?.GetVisualRoot() is not null)
            return;

        var overlayName = GetOverlayName(pv);

        // With a name set, only the direct children of the nearest Grid ancestor are searched.
        // When nothing matches, Overlay is left as it is and no overlay is created.
        if (!string.IsNullOrWhiteSpace(overlayName))
        {
            static bool IsMatch(Control c, string name) => c.Name == name;

            // search the nearest Grid host
            if (pv.GetVisualAncestors()
                  .OfType<Grid>()
                  .FirstOrDefault() is not { } root)
                return;

            // A child must match by Name and also be a PlotSelectionOverlay to be used.
            if (root.Children.OfType<Control>()
                     .FirstOrDefault(c => IsMatch(c, overlayName))
                     is PlotSelectionOverlay targeted)
                st.Overlay = targeted;

            return;
        }

        // walk upwards and find the first Grid host that owns rows/cols for this pv
        var host = pv.GetVisualAncestors()
                     .OfType<Grid>()
                     .FirstOrDefault();

        // Without any Grid ancestor, no overlay is made, and the drag code falls back to plot
        // coordinates.
        if (host is not null)
        {
            // Hit-testing is off so pointer events still reach the plot view underneath.
            var overlay = new PlotSelectionOverlay
            {
                IsHitTestVisible = false,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
            };

            // Copies the view's row, column and spans so the overlay covers exactly the same cell
            // region.
            Grid.SetRow(overlay, Grid.GetRow(pv));
            Grid.SetColumn(overlay, Grid.GetColumn(pv));
            Grid.SetRowSpan(overlay, Grid.GetRowSpan(pv));
            Grid.SetColumnSpan(overlay, Grid.GetColumnSpan(pv));

            host.Children.Add(overlay);
            st.Overlay = overlay;
        }
    }

    /// <summary>
    /// Per-view drag and cursor state, owned by _states.
    /// </summary>
    private sealed class State
    {
        public IPointer? Pointer;
        /// <summary>
        /// -1 marks that no pointer is tracked.
        /// </summary>
        public int PointerId = -1;
        public bool PointerDown;
        public bool IsDragging;

        /// <summary>
        /// Start and Last points are kept in overlay space for drawing and in plot space for
        /// mapping to the data axis.
        /// </summary>
        public Point StartOverlay;
        public Point StartPlot;
        public Point LastOverlay;
        public Point LastPlot;

        public PlotSelectionOverlay? Overlay;
        public PlotCursorOverlayTarget? CursorTarget;

        /// The plot model whose updates refresh the cursor overlay.
        public PlotModel? CursorPlotModel;

        /// The shell of the pane being dragged.
        public DataPlotShellViewModel? SelectionShell;

        /// The other data-viewer pane of the same shell; its overlay hosts
        /// the highlight band during an interval-select drag.
        public SkiaPlotView? OtherPane;
    }
}
