/*
 * Keeps two OxyPlot panes on one shared X range: the top pane gets raw gates and the bottom pane
 * gets station gates. It also trades that range with other hosts through an axis sync group. A
 * data change runs BeginDataChange, then SetData, then EndDataChange. EndDataChange flushes both
 * panes, fits the X axes to world bounds taken from every point, and puts back the prior zoom when
 * the load identity has not changed. Local pan and zoom go from each axis's AxisChanged handler to
 * SyncXAxis for the sibling pane and to PublishView for the group, and ApplySharedView brings
 * group views in. The _suppressAxisSync flag and a render countdown stop these paths from feeding
 * back into each other. The host also keeps per-source point and station selections with their
 * band and marker annotations, plus sorted GPS indexes that map an X value to the nearest valid
 * UTM sample.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using MvvmViewModel = CommunityToolkit.Mvvm.ComponentModel.ObservableObject;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Presentation.MetaData;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Events;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot;
using DataPoint = TEMImage.Features.DataPlot.Domain.Entities.DataPoint;

namespace TEMImage.Features.DataPlot.Presentation.ViewModels;

/// <summary>
/// Hosts two synchronized data plot panes (raw top, station bottom). Panning or zooming one pane's
/// X axis is mirrored onto the other through axis-change handlers, and the view is shared with other
/// hosts through the axis sync group in <see cref="XSharedAxisMode"/> terms.
/// </summary>
public sealed class DataPlotDisplayHostViewModel :
    INotifyPropertyChanged,
    IDisposable
{
    /// <summary>
    /// _loadIdentity is the load the next redraw belongs to, set by SetLoadIdentity.
    /// BeginDataChange copies it into _previousLoadIdentity, so EndDataChange keeps the user's zoom
    /// only when both match. Shared views carrying a different identity are dropped.
    /// </summary>
    private AxisLoadIdentity _loadIdentity;
    private AxisLoadIdentity _previousLoadIdentity;
    private MomentType _moment;
    /// <summary>
    /// Cached bottom (X) axes of each pane. A pane rebuild can replace its axes, so
    /// SetupAxisSyncSafe fetches them again after every Rebuilt event. The sync handlers read these
    /// fields when they fire; they do not hold the axes they were created with.
    /// </summary>
    private OxyPlot.Axes.Axis? _topXAxis;
    private OxyPlot.Axes.Axis? _bottomXAxis;
    /// <summary>
    /// Re-entrancy guard. While it is true, the AxisChanged and Updated handlers and SyncXAxis do
    /// nothing, so zooms made by this class do not trigger another sync or publish.
    /// </summary>
    private bool _suppressAxisSync;
    /// <summary>
    /// Number of pending Updated events to absorb before _suppressAxisSync is released.
    /// EndDataChange sets it to 2, one for each pane's redraw.
    /// </summary>
    private int _suppressSyncRenderCount;

    /// <summary>
    /// Set once the four handlers below are attached. SetupAxisSynchronization checks it to avoid
    /// attaching twice, and SetupAxisSyncSafe and Dispose check it before detaching.
    /// </summary>
    private bool _axisSyncWired;
    private EventHandler<AxisChangedEventArgs>? _topAxisChangedHandler;
    private EventHandler<AxisChangedEventArgs>? _bottomAxisChangedHandler;

    /// <summary>
    /// Last top-axis view recorded by a fit or a restore. ComputeWorldBounds falls back to it when
    /// the current mode has no finite data to bound.
    /// </summary>
    private bool _hasLastView;
    private double _lastMin, _lastMax;

    /// <summary>
    /// True from BeginDataChange until EndDataChange. While set, ApplySharedView and SyncXAxisNow
    /// do nothing, FitXAxisToWorld does not invalidate, and SelectedMoment does not fit.
    /// </summary>
    private bool _dataChangeInProgress;
    /// <summary>
    /// Set by ComputeWorldBounds when every finite profile coordinate is the same. The fit then
    /// shows a fixed window with no padding.
    /// </summary>
    private bool _singleProfileCoordinate;
    private const double SingleProfileHalfSpan = 5.0;

    /// <summary>
    /// Blocks the AxisChanged handlers, but not the Updated handlers, during a data change, so axis
    /// moves caused by loading are not published as user gestures.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Passed with every subscription and published intent to identify this host to the axis sync
    /// group.
    /// </summary>
    private readonly Guid _axisSourceId = Guid.NewGuid();
    private readonly IEventSystem _events;
    private readonly IDispatcher _dispatcher;
    private readonly IAxisSyncGroup _axisGroup;
    private IDisposable? _axisSubscription;
    private readonly ILogger<DataPlotDisplayHostViewModel> _logger;
    /// <summary>
    /// Coalesces repaints requested by ApplySharedView within a 100 ms window.
    /// </summary>
    private readonly PlotInvalidateThrottle _sharedViewRepaint = new(TimeSpan.FromMilliseconds(100));

    private EventHandler? _topUpdatedHandler;
    private EventHandler? _bottomUpdatedHandler;

    private XAxisMode _xMode = XAxisMode.ProfileCoordinate;
    /// <summary>
    /// Latest gates from SetData. They feed the point enumeration, the world bounds, the GPS index
    /// and the station lookups.
    /// </summary>
    private List<Gate> _rawGates = [];
    private List<Gate> _stationGates = [];
    /// <summary>
    /// World extents for profile and time mode, each already padded by ComputeWorldBounds.
    /// ApplySharedView overwrites them with the world carried by a shared view.
    /// </summary>
    private double _worldProfileMin, _worldProfileMinMax;
    private double _worldTimeMin, _worldTimeMax;

    /// <summary>
    /// A fit is only scheduled from a Rebuilt event once both panes have rebuilt at least once.
    /// After that, every rebuild of either pane schedules one.
    /// </summary>
    private bool _topRebuiltOnce;
    private bool _bottomRebuiltOnce;
    /// <summary>
    /// True while a fit posted by ScheduleFit has not run yet. EndDataChange and ResetViewAsync
    /// clear it, which turns the posted fit into a no-op. ApplySharedView ignores shared views
    /// while it is set.
    /// </summary>
    private bool _fitPending;

    /// <summary>
    /// Limits on the absolute UTM values TryGetValidUtm accepts for the GPS index. Samples outside
    /// them are left out.
    /// </summary>
    private const double MaxAbsUtmX = 1e7;
    private const double MaxAbsUtmY = 2e7;

    /// <summary>
    /// Rebuilt by every SetData. The version counter goes up on each rebuild, so a consumer can
    /// tell whether results it cached are still current.
    /// </summary>
    private LiveGpsIndex _liveGpsIndex = LiveGpsIndex.Empty;
    private long _liveGpsIndexVersion;

    internal bool HasLiveGpsSamples => !_liveGpsIndex.IsEmpty;

    internal long LiveGpsIndexVersion => _liveGpsIndexVersion;

    /// <summary>
    /// Selection bands span the chosen X range on both panes. Cross bands mark a single pick on the
    /// opposite pane. Axis points are markers on the picking pane's X axis. Each field holds the
    /// annotation currently added, or null.
    /// </summary>
    private OxyPlot.Annotations.RectangleAnnotation? _topSelectionBand;
    private OxyPlot.Annotations.RectangleAnnotation? _bottomSelectionBand;
    private OxyPlot.Annotations.RectangleAnnotation? _topCrossBand;
    private OxyPlot.Annotations.RectangleAnnotation? _bottomCrossBand;
    private PointAnnotation? _topXAxisPoint;
    private PointAnnotation? _bottomXAxisPoint;

    /// <summary>
    /// Selections kept per source. A source with no selection has no entry, never an empty list, so
    /// HasSelection and the merged lists agree.
    /// </summary>
    private readonly Dictionary<SourceType, List<long>> _stationSelectionBySource = [];
    private readonly Dictionary<SourceType, List<PlotPointMetadata>> _pointSelectionBySource = [];
    private List<long> _currentStationSelection = [];
    private List<PlotPointMetadata> _currentPointSelection = [];
    private List<PointSelection> _currentResolvedPointSelection = [];

    /// <summary>
    /// Derived from the combined point selection each time UpdatePointSelection changes it.
    /// </summary>
    private bool _selectionHasFilteredPoints;
    private bool _selectionHasUnfilteredPoints;
    private bool _selectionHasManualDisables;
    /// <summary>
    /// Largest distance in profile-coordinate units at which TryFindStationIdByCoordinate still
    /// matches the nearest station.
    /// </summary>
    private const double StationCoordinateTolerance = 8.0;
    /// <summary>
    /// Filled by BuildStationLookups: station index to database id, and parallel arrays of station
    /// coordinates, ascending, with their ids.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _stationIndexToId = new();
    private double[] _stationCoordinates = [];
    private long[] _stationCoordinateIds = [];

    /// <summary>
    /// Detaches any wired sync handlers and re-binds them to the current bottom axes of both panes.
    /// </summary>
    private void SetupAxisSyncSafe()
    {
        // Detach from the old axes first. Attaching to new axes without this would leave handlers
        // on axes the panes no longer use.
        if (_axisSyncWired)
        {
            if (_topXAxis is not null && _topAxisChangedHandler is not null) _topXAxis.AxisChanged -= _topAxisChangedHandler;
            if (_bottomXAxis is not null && _bottomAxisChangedHandler is not null) _bottomXAxis.AxisChanged -= _bottomAxisChangedHandler;
            if (_topUpdatedHandler is not null) TopPlot.Plot.Updated -= _topUpdatedHandler;
            if (_bottomUpdatedHandler is not null) BottomPlot.Plot.Updated -= _bottomUpdatedHandler;
            _axisSyncWired = false;
        }
        // Look the axes up again; SetupAxisSynchronization repeats the lookup and returns early if
        // either pane has no bottom axis.
        _topXAxis = TopPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        _bottomXAxis = BottomPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        SetupAxisSynchronization();
    }

    //==============================
    // Public API
    //==============================
    public DataPlotDisplayViewModel TopPlot { get; }
    public DataPlotDisplayViewModel BottomPlot { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public event EventHandler? SelectedStationsChanged;

    public DataPlotDisplayHostViewModel(
        DataPlotDisplayViewModel top,
        DataPlotDisplayViewModel bottom,
        IEventSystem events,
        IDispatcher dispatcher,
        ILogger<DataPlotDisplayHostViewModel> logger,
        IAxisSyncGroup axisGroup)
    {
        TopPlot = top;
        BottomPlot = bottom;
        _events = events;
        _dispatcher = dispatcher;
        _axisGroup = axisGroup;
        _logger = logger;

        try
        {
            // A failed subscription is only logged. The panes still sync with each other, but
            // views from other hosts never arrive.
            _axisSubscription = _axisGroup.Subscribe(_axisSourceId, ApplySharedView);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred while trying to subscribe to the axis sync group");
        }

        // Each rebuild can replace axes and point series, so handlers are attached again and the
        // stored selection is checked against the new points.
        TopPlot.Rebuilt += (_, _) =>
        {
            _topRebuiltOnce = true;
            SetupAxisSyncSafe();
            ReapplySelectionAfterRebuild(TopPlot);
            if (_bottomRebuiltOnce) ScheduleFit();
        };
        BottomPlot.Rebuilt += (_, _) =>
        {
            _bottomRebuiltOnce = true;
            SetupAxisSyncSafe();
            ReapplySelectionAfterRebuild(BottomPlot);
            if (_topRebuiltOnce) ScheduleFit();
        };
        // Both panes share one reset path, so a reset from either pane refits both.
        TopPlot.ResetViewRequested += OnResetViewRequested;
        BottomPlot.ResetViewRequested += OnResetViewRequested;
    }

    /// <summary>
    /// Copies the current X range of one pane onto the other. Does nothing while a data change is
    /// in progress.
    /// </summary>
    public void SyncXAxisNow(bool topIsSource = true)
    {
        // Data changes are closed by EndDataChange, which fits both axes itself; copying a range
        // mid-change would copy a stale view.
        if (_dataChangeInProgress) return;
        var sourceDisplay = topIsSource ? TopPlot : BottomPlot;
        var sourceAxis = sourceDisplay.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        var targetDisplay = topIsSource ? BottomPlot : TopPlot;
        var targetAxis = targetDisplay.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        if (sourceAxis is null || targetAxis is null) return;
        SyncXAxis(sourceAxis, targetAxis);
    }

    /// <summary>
    /// Read-only views of the lists that UpdateStationSelection and UpdatePointSelection replace,
    /// not copy, on each change.
    /// </summary>
    public IReadOnlyList<long> SelectedStationIds => _currentStationSelection;
    public IReadOnlyList<PlotPointMetadata> SelectedPoints => _currentPointSelection;
    public IReadOnlyList<PointSelection> SelectedStationPoints => _currentResolvedPointSelection;
    public bool SelectionHasFilteredPoints => _selectionHasFilteredPoints;
    public bool SelectionHasUnfilteredPoints => _selectionHasUnfilteredPoints;
    public bool SelectionHasManualDisables => _selectionHasManualDisables;

    private void RaiseSelectionChanged() =>
        SelectedStationsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// True only when the source has at least one selected station id.
    /// </summary>
    public bool HasSelection(SourceType source) =>
        _stationSelectionBySource.TryGetValue(source, out var ids) && ids.Count > 0;

    /// <summary>
    /// Applies a view published through the axis sync group. Every stale case drops quietly: a project
    /// change (<see cref="_loadIdentity"/> mismatch), a world-mode change, station-index mode (whose
    /// world no shared mode carries), a fit already queued, or a data change in progress. Each would
    /// either mis-map the view or fight a redraw that owns the axis.
    /// </summary>
    private void ApplySharedView(SharedAxisView e)
    {
        // A view from another project or section would be mapped onto the wrong world.
        if (e.LoadIdentity != _loadIdentity) return;
        // ToContract maps station-index mode to the profile mode, so station-index mode has to be
        // excluded here explicitly.
        if (_xMode == XAxisMode.StationIndex || e.Mode != ToContract(_xMode)) return;
        if (_fitPending || _dataChangeInProgress) return;
        // Negated comparisons so NaN bounds are rejected as well as empty or inverted ranges.
        if (!(e.Max > e.Min) || !(e.WorldMax > e.WorldMin)) return;

        EnsureAxes();
        if (_topXAxis is null || _bottomXAxis is null) return;

        // Compare against this host's world in the same mode, so a repeat of the view already on
        // screen is ignored.
        var worldMin = e.Mode == XSharedAxisMode.GpsTimeStamp ? _worldTimeMin : _worldProfileMin;
        var worldMax = e.Mode == XSharedAxisMode.GpsTimeStamp ? _worldTimeMax : _worldProfileMinMax;

        // No-op when the top axis already shows the range and the worlds match exactly, which
        // avoids repainting for the host's own echo.
        if (AlreadyShowing(_topXAxis, e.Min, e.Max) && worldMin.Equals(e.WorldMin) && worldMax.Equals(e.WorldMax)) return;

        // Set before the zooms below, because Zoom raises AxisChanged and the handlers would
        // otherwise publish the view back to the group.
        _suppressAxisSync = true;
        try
        {
            // Absolute limits are widened by 10% of the world on each side. Example: world 0..200
            // gives a pad of 20 and limits -20..220. The 1e-6 floor keeps a tiny world from
            // producing zero-width limits.
            var pad = Math.Max((e.WorldMax - e.WorldMin) * 0.1, 1e-6);
            SafeConfigureAxis(_topXAxis, e.WorldMin - pad, e.WorldMax + pad);
            SafeConfigureAxis(_bottomXAxis, e.WorldMin - pad, e.WorldMax + pad);
            _topXAxis.MinimumPadding = _bottomXAxis.MinimumPadding = 0.03;
            _topXAxis.MaximumPadding = _bottomXAxis.MaximumPadding = 0.03;

            if (e.Mode == XSharedAxisMode.GpsTimeStamp)
            {
                // Adopt the publisher's world, so later PublishView calls carry the same world and
                // the AlreadyShowing check can match.
                _worldTimeMin = e.WorldMin;
                _worldTimeMax = e.WorldMax;
            }
            else
            {
                _worldProfileMin = e.WorldMin;
                _worldProfileMinMax = e.WorldMax;
            }

            SafeZoom(_topXAxis, e.Min, e.Max);
            SafeZoom(_bottomXAxis, e.Min, e.Max);

            // Repaint through the throttle so a burst of shared views draws once.
            _sharedViewRepaint.Request(() =>
            {
                _topXAxis?.PlotModel?.InvalidatePlot(false);
                _bottomXAxis?.PlotModel?.InvalidatePlot(false);
            });
        }
        finally { _suppressAxisSync = false; }
    }

    private static bool AlreadyShowing(OxyPlot.Axes.Axis axis, double min, double max)
    {
        // Relative tolerance of one millionth of the span. Example: for 0..100 both ends must be
        // within 1e-4. The 1e-9 floor stops a zero span from demanding exact equality.
        var span = Math.Max(1e-9, max - min);
        return Math.Abs(axis.ActualMinimum - min) <= 1e-6 * span && Math.Abs(axis.ActualMaximum - max) <= 1e-6 * span;
    }

    /// <summary>
    /// Publishes the user's view and, in time mode, the same viewport mapped onto the shared profile
    /// plane. The time->profile mapping IS the station<->time relationship (see
    /// <see cref="BuildTimeToProfileCurve"/>), so a view published in time mode is otherwise invisible
    /// to a profile-mode subscriber: <c>ApplySharedView</c> bails on the mode mismatch and this
    /// host's own handler bails on <c>_xMode</c>. Emitting the mapped profile-plane view is what lets
    /// a time-mode gesture narrow the other pane instead of leaving it on its old viewport.
    /// </summary>
    private void PublishView(double min, double max, bool isGesture)
    {
        // Written as a negation so a NaN bound publishes nothing.
        if (!(max > min)) return;

        // In time mode two intents go out: one in time, and one in profile coordinates when the
        // curve can map the range.
        if (_xMode == XAxisMode.GpsTimestamp)
        {
            _axisGroup.SetView(new AxisViewIntent(_axisSourceId, XSharedAxisMode.GpsTimeStamp, min, max,
                _worldTimeMin, _worldTimeMax, _loadIdentity, isGesture));
            // The mapping fails when fewer than two time/profile pairs exist or the mapped range
            // is empty. Only the time view is published then.
            if (TryMapTimeToProfileRange(min, max, out var pMin, out var pMax))
                _axisGroup.SetView(new AxisViewIntent(_axisSourceId, XSharedAxisMode.ProfileCoordinate, pMin, pMax,
                    _worldProfileMin, _worldProfileMinMax, _loadIdentity, isGesture));
        }
        // A station-index view is not published: its world is not the shared profile plane.
        else if (_xMode == XAxisMode.ProfileCoordinate)
            _axisGroup.SetView(new AxisViewIntent(_axisSourceId, XSharedAxisMode.ProfileCoordinate, min, max,
                _worldProfileMin, _worldProfileMinMax, _loadIdentity, isGesture));
    }

    //==============================
    // Axis sync
    //==============================
    private void SetupAxisSynchronization()
    {
        // Refresh the cached axes even when already wired, so EnsureAxes and callers see the
        // current instances.
        _topXAxis = TopPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        _bottomXAxis = BottomPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        if (_topXAxis is null || _bottomXAxis is null) return;
        // Prevents a second set of handlers, which would sync and publish twice for every gesture.
        if (_axisSyncWired) return;

        // An axis change is taken as a user pan or zoom: mirror it to the sibling pane and publish
        // it with isGesture true.
        _topAxisChangedHandler = (_, _) =>
        {
            if (_suppressAxisSync || _loading || _topXAxis is null || _bottomXAxis is null) return;
            SyncXAxis(_topXAxis, _bottomXAxis);
            PublishView(_topXAxis.ActualMinimum, _topXAxis.ActualMaximum, isGesture: true);
        };
        _bottomAxisChangedHandler = (_, _) =>
        {
            if (_suppressAxisSync || _loading || _topXAxis is null || _bottomXAxis is null) return;
            SyncXAxis(_bottomXAxis, _topXAxis);
            PublishView(_bottomXAxis.ActualMinimum, _bottomXAxis.ActualMaximum, isGesture: true);
        };
        // Updated fires after a redraw. These handlers only mirror locally and never publish, so a
        // redraw does not count as a gesture.
        _topUpdatedHandler = (_, _) =>
        {
            // The first redraws after EndDataChange are swallowed. The second one releases
            // _suppressAxisSync, so sync resumes only after both panes have drawn their new data.
            if (_suppressSyncRenderCount > 0)
            {
                _suppressSyncRenderCount--;
                if (_suppressSyncRenderCount == 0) _suppressAxisSync = false;
                return;
            }
            if (_suppressAxisSync || _topXAxis is null || _bottomXAxis is null) return;
            SyncXAxis(_topXAxis, _bottomXAxis);
        };
        _bottomUpdatedHandler = (_, _) =>
        {
            if (_suppressSyncRenderCount > 0)
            {
                _suppressSyncRenderCount--;
                if (_suppressSyncRenderCount == 0) _suppressAxisSync = false;
                return;
            }
            if (_suppressAxisSync || _topXAxis is null || _bottomXAxis is null) return;
            SyncXAxis(_bottomXAxis, _topXAxis);
        };
        _topXAxis.AxisChanged += _topAxisChangedHandler;
        _bottomXAxis.AxisChanged += _bottomAxisChangedHandler;
        TopPlot.Plot.Updated += _topUpdatedHandler;
        BottomPlot.Plot.Updated += _bottomUpdatedHandler;
        _axisSyncWired = true;
    }

    /// <summary>
    /// Wires the sync on demand for callers that can run before either pane has raised Rebuilt.
    /// </summary>
    private void EnsureAxes()
    {
        if (_topXAxis is null || _bottomXAxis is null) SetupAxisSynchronization();
    }

    private void SyncXAxis(OxyPlot.Axes.Axis source, OxyPlot.Axes.Axis target)
    {
        // SyncXAxis sets this flag itself, so a zoom on the target cannot come back through the
        // target's AxisChanged handler.
        if (_suppressAxisSync) return;
        // A source axis that has never been laid out reports NaN bounds; nothing is copied then.
        if (double.IsNaN(source.ActualMinimum) || double.IsNaN(source.ActualMaximum)) return;
        // Skip when the target already matches within 1e-9 at both ends, which stops ping-pong
        // between the two panes.
        if (Math.Abs(target.ActualMinimum - source.ActualMinimum) < 1e-9 &&
            Math.Abs(target.ActualMaximum - source.ActualMaximum) < 1e-9) return;

        _suppressAxisSync = true;
        try
        {
            double min = source.ActualMinimum;
            double max = source.ActualMaximum;
            // Clamp the copied range into the target's absolute limits so the zoom stays inside
            // its allowed world.
            if (!double.IsNaN(target.AbsoluteMinimum)) min = Math.Max(min, target.AbsoluteMinimum);
            if (!double.IsNaN(target.AbsoluteMaximum)) max = Math.Min(max, target.AbsoluteMaximum);
            // If clamping empties the range, give it a minimum width. Example: min 50 gives max =
            // 50 + (50e-6 + 1) = 51.00005.
            if (max <= min) { max = min + (Math.Abs(min) * 1e-6 + 1.0); }
            bool absMinFinite = double.IsFinite(target.AbsoluteMinimum);
            bool absMaxFinite = double.IsFinite(target.AbsoluteMaximum);
            // Absolute limits are overwritten only when both are non-finite or they are inverted.
            // Otherwise the target's limits are kept and the zoom is clamped into them.
            bool absInverted = absMinFinite && absMaxFinite && !(target.AbsoluteMaximum > target.AbsoluteMinimum);
            if (absInverted || (!absMinFinite && !absMaxFinite))
            {
                target.AbsoluteMinimum = min;
                target.AbsoluteMaximum = max;
            }
            // SafeZoom may still shift or widen the range to respect MinimumRange and the absolute
            // limits.
            SafeZoom(target, min, max);
            var plotModel = target.PlotModel;
            if (plotModel is null) return;
            plotModel.InvalidatePlot(updateData: true);
        }
        finally { _suppressAxisSync = false; }
    }

    /// <summary>
    /// Equivalent to double.IsFinite; FitXAxisToWorld uses it for its validity checks.
    /// </summary>
    private static bool IsFinite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

    //==============================
    // Fit: both X axes span the world bounds of the current mode; the shared view is adopted afterwards when asked.
    private void FitXAxisToWorld(bool adoptSharedView = true, bool publishAsUserView = false)
    {
        // Same rule as ClampToRange, kept local to the fit.
        static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

        EnsureAxes();
        if (_topXAxis is null || _bottomXAxis is null) return;

        // Recomputed on every fit, so the axis limits always follow the current gates, mode and
        // section.
        ComputeWorldBounds();

        var timeValid = IsFinite(_worldTimeMin) && IsFinite(_worldTimeMax);
        var profValid = IsFinite(_worldProfileMin) && IsFinite(_worldProfileMinMax);
        // Without a valid world for the active mode the axes are left untouched, and only the
        // finally block runs.
        if (_xMode == XAxisMode.GpsTimestamp && !timeValid) return;
        if (_xMode != XAxisMode.GpsTimestamp && !profValid) return;

        _suppressAxisSync = true;
        try
        {
            if (_xMode == XAxisMode.GpsTimestamp)
            {
                // Example: a time world of 1000..2000 gives a span of 1000, a pad of 30, absolute
                // limits 970..2030, and a tightest zoom of 2. The zoom then shows 1000..2000.
                double tMin = _worldTimeMin, tMax = _worldTimeMax;
                SortPair(ref tMin, ref tMax);
                double timeSpan = Math.Max(tMax - tMin, 1e-9);
                // Logged only; the 1e-9 floor on the span keeps the limits and the zoom usable.
                if (tMax - tMin < 1e-9)
                    _logger.LogWarning("Degenerate {Mode} world extent (span {Span:E3} < {Eps:E3}); clamping axis range to keep the zoom valid", _xMode, tMax - tMin, 1e-9);
                double tPad = timeSpan * 0.03;
                double aMin = tMin - tPad;
                double aMax = tMax + tPad;
                double tightest = Math.Max(timeSpan / 500.0, 1e-9);
                SafeConfigureAxis(_topXAxis, aMin, aMax);
                SafeConfigureAxis(_bottomXAxis, aMin, aMax);
                // Clamping keeps the zoom inside the padded limits; with sorted bounds it only
                // matters when rounding crosses them.
                double zMin = Clamp(tMin, aMin, aMax);
                double zMax = Clamp(tMax, aMin, aMax);
                // A zoom narrower than 1/500 of the world is widened around its midpoint to that
                // width, matching the MinimumRange SafeConfigureAxis sets.
                if (zMax - zMin < tightest)
                {
                    double mid = 0.5 * (zMin + zMax);
                    zMin = Clamp(mid - 0.5 * tightest, aMin, aMax);
                    zMax = Clamp(mid + 0.5 * tightest, aMin, aMax);
                }
                SafeZoom(_topXAxis, zMin, zMax);
                SafeZoom(_bottomXAxis, zMin, zMax);
            }
            else
            {
                // The profile world already has a 3% pad from ComputeWorldBounds, and this adds
                // another 3%. Example: data 0..100 gives a world of -3..103, limits -6.18..106.18,
                // and a zoom of -3..103.
                double pMin = _worldProfileMin, pMax = _worldProfileMinMax;
                SortPair(ref pMin, ref pMax);
                double profSpan = Math.Max(pMax - pMin, 1e-9);
                if (pMax - pMin < 1e-9)
                    _logger.LogWarning("Degenerate {Mode} world extent (span {Span:E3} < {Eps:E3}); clamping axis range to keep the zoom valid", _xMode, pMax - pMin, 1e-9);
                // A lone station gets no pad.
                bool lone = _singleProfileCoordinate;
                // A lone-station world is 10 units wide, so the limits equal the zoom window and
                // panning is locked to it.
                double pad = lone ? 0 : profSpan * 0.03;
                double aMin = pMin - pad;
                double aMax = pMax + pad;
                double tightest = Math.Max(profSpan / 500.0, 1e-9);
                SafeConfigureAxis(_topXAxis, aMin, aMax);
                SafeConfigureAxis(_bottomXAxis, aMin, aMax);
                double zMin = Clamp(pMin, aMin, aMax);
                double zMax = Clamp(pMax, aMin, aMax);
                if (zMax - zMin < tightest)
                {
                    double mid = 0.5 * (zMin + zMax);
                    zMin = Clamp(mid - 0.5 * tightest, aMin, aMax);
                    zMax = Clamp(mid + 0.5 * tightest, aMin, aMax);
                }
                SafeZoom(_topXAxis, zMin, zMax);
                SafeZoom(_bottomXAxis, zMin, zMax);
            }

            // Axis padding matches the branch above: none for a lone station, 3% otherwise.
            double animPad = _xMode == XAxisMode.ProfileCoordinate && _singleProfileCoordinate ? 0.0 : 0.03;
            _topXAxis.MinimumPadding = animPad; _topXAxis.MaximumPadding = animPad;
            _bottomXAxis.MinimumPadding = animPad; _bottomXAxis.MaximumPadding = animPad;
            // During a data change EndDataChange invalidates both panes itself, once the masks are
            // lifted.
            if (!_dataChangeInProgress)
            {
                _topXAxis.PlotModel?.InvalidatePlot(updateData: false);
                _bottomXAxis.PlotModel?.InvalidatePlot(updateData: false);
            }
        }
        finally
        {
            // The finally block also runs after an early return from the try block, so the
            // recorded view, the publish and the adopt always happen once the axes exist.
            _suppressAxisSync = false;
            _hasLastView = true;
            _lastMin = _topXAxis!.ActualMinimum;
            _lastMax = _topXAxis.ActualMaximum;
            // Publishes the fitted view, as a gesture only when publishAsUserView is set, which
            // the reset path does.
            RaiseSharedProfileViewportFromCurrentAxis(publishAsUserView);
            // Adopting afterwards lets an existing group view for this load override the fit.
            if (adoptSharedView) AdoptCurrentSharedView();
        }
    }

    private void RaiseSharedProfileViewportFromCurrentAxis(bool isGesture = false)
    {
        if (_topXAxis is null) return;
        var min = _topXAxis.ActualMinimum;
        var max = _topXAxis.ActualMaximum;
        // Nothing is published for a non-finite or empty range, such as an axis that has not been
        // laid out yet.
        if (!double.IsFinite(min) || !double.IsFinite(max) || !(max > min)) return;
        PublishView(min, max, isGesture);
    }

    private void AdoptCurrentSharedView()
    {
        var mode = ToContract(_xMode);
        // Only a view carrying the same load identity is applied; ApplySharedView runs its own
        // stale checks again.
        if (_axisGroup.GetCurrentView(mode) is { } view && view.LoadIdentity == _loadIdentity) ApplySharedView(view);
    }

    private void ComputeWorldBounds()
    {
        // Infinity seeds mean no finite point has been seen, which the range checks below detect.
        double pMin = double.PositiveInfinity, pMax = double.NegativeInfinity;
        double tMin = double.PositiveInfinity, tMax = double.NegativeInfinity;
        // The point sequence is copied with ToList before the loop.
        foreach (var dp in EnumerateAllPoints().ToList())
        {
            // In station-index mode the profile world is built from station indexes; in the other
            // modes it uses profile coordinates. Time is bounded in every mode.
            double p = dp.GetXAsDouble(_xMode == XAxisMode.StationIndex ? XAxisMode.StationIndex : XAxisMode.ProfileCoordinate);
            // Timestamps use OxyPlot's DateTimeAxis double scale, the same scale the time-mode
            // axes use.
            double t = DateTimeAxis.ToDouble(dp.GpsTimestamp.UtcDateTime);
            if (double.IsFinite(p)) { if (p < pMin) pMin = p; if (p > pMax) pMax = p; }
            if (double.IsFinite(t)) { if (t < tMin) tMin = t; if (t > tMax) tMax = t; }
        }

        bool profHasRange = double.IsFinite(pMin) && double.IsFinite(pMax);
        bool timeHasRange = double.IsFinite(tMin) && double.IsFinite(tMax);
        // Without finite data the world falls back to the last view, but only when that view was
        // in the same mode. Otherwise it falls back to 0..1.
        if (!profHasRange)
        {
            if (_xMode == XAxisMode.ProfileCoordinate && _hasLastView) { pMin = _lastMin; pMax = _lastMax; }
            else { pMin = 0; pMax = 1; }
        }
        if (!timeHasRange)
        {
            if (_xMode == XAxisMode.GpsTimestamp && _hasLastView) { tMin = _lastMin; tMax = _lastMax; }
            else { tMin = 0; tMax = 1; }
        }

        // All finite coordinates equal within 1e-9. Example: one station at 50 gives a world of
        // 45..55 with no pad.
        _singleProfileCoordinate = profHasRange && Math.Abs(pMax - pMin) < 1e-9;
        if (_singleProfileCoordinate)
        {
            // The lone station is centred in a fixed five-unit half-span and gets no pad.
            pMin -= SingleProfileHalfSpan;
            pMax += SingleProfileHalfSpan;
        }
        else if (pMax <= pMin) { pMin -= 1.0; pMax = pMin + 2.0; }
        // An empty time range is widened to two units, keeping its start one unit below the old
        // minimum.
        if (tMax <= tMin) { tMin -= 1.0; tMax = tMin + 2.0; }

        // A 3% pad on each side. Example: profile 0..100 becomes -3..103.
        double profPad = _singleProfileCoordinate ? 0 : (pMax - pMin) * 0.03;
        double tPad = (tMax - tMin) * 0.03;
        _worldProfileMin = pMin - profPad;
        _worldProfileMinMax = pMax + profPad;
        _worldTimeMin = tMin - tPad;
        _worldTimeMax = tMax + tPad;
        // Final guard: a non-finite or empty world resets to 0..1, so the fit can always configure
        // the axes.
        if (!double.IsFinite(_worldProfileMin) || !double.IsFinite(_worldProfileMinMax) || _worldProfileMinMax <= _worldProfileMin)
        {
            _worldProfileMin = 0;
            _worldProfileMinMax = 1;
        }
        // A supplied section names the real extent along the profile (not in station indices): it
        // outranks data points and the hold-over view.
        if (_xMode != XAxisMode.StationIndex && _loadIdentity.Section is { } section && section.To > section.From)
        {
            _singleProfileCoordinate = false;
            _worldProfileMin = section.From;
            _worldProfileMinMax = section.To;
        }
        // Same guard for time. This check runs after the section override, which only touches the
        // profile world.
        if (!double.IsFinite(_worldTimeMin) || !double.IsFinite(_worldTimeMax) || _worldTimeMax <= _worldTimeMin)
        {
            _worldTimeMin = 0;
            _worldTimeMax = 1;
        }
    }

    private IEnumerable<DataPoint> EnumerateVisiblePoints() =>
        EnumeratePoints(includeFiltered: false);

    private IEnumerable<DataPoint> EnumerateAllPoints() =>
        EnumeratePoints(includeFiltered: true);

    /// <summary>
    /// Station gates come first when both lists are present. Otherwise only the non-empty list is
    /// walked.
    /// </summary>
    private IEnumerable<DataPoint> EnumeratePoints(bool includeFiltered)
    {
        var gates = _stationGates.Count > 0 && _rawGates.Count > 0
            ? _stationGates.Concat(_rawGates)
            : _rawGates.Count > 0 ? _rawGates : _stationGates;
        foreach (var gate in gates)
        foreach (var dp in gate.DataPoints)
            if (includeFiltered || !dp.IsFiltered) yield return dp;
    }

    /// <summary>
    /// Builds a time -> profile-coordinate curve from all points: samples are averaged per station
    /// (or merged where profile coordinates coincide), ordered by time, and pairs sharing a timestamp
    /// are averaged. <see cref="Lerp1D"/> interpolates across the resulting breakpoints. Returns null
    /// when fewer than two usable pairs exist.
    /// </summary>
    private (double[] T, double[] P)? BuildTimeToProfileCurve()
    {
        // Points with a non-finite time or profile coordinate are dropped before the curve is
        // built.
        var pairs = EnumerateAllPoints()
            .Select(dp => (T: DateTimeAxis.ToDouble(dp.GpsTimestamp.UtcDateTime), P: dp.GetXAsDouble(XAxisMode.ProfileCoordinate), Station: dp.GetStationIndexOrNull()))
            .Where(x => double.IsFinite(x.T) && double.IsFinite(x.P))
            .ToList();
        if (pairs.Count < 2) { return null; }
        // When any point has a station index, points without one are left out and each station
        // becomes one averaged pair. Example: a station with samples (t 10, p 0) and (t 12, p 0)
        // becomes (11, 0).
        var aggregated = pairs.Any(x => x.Station.HasValue)
            ? pairs.Where(x => x.Station.HasValue).GroupBy(x => x.Station!.Value).Select(g => (
                T: g.Average(v => v.T),
                P: g.Average(v => v.P)))
            : pairs.OrderBy(x => x.P)
                .Aggregate(new List<(double T, double P)>(), (acc, v) => {
                    if (acc.Count == 0) acc.Add((v.T, v.P)); else {
                        var last = acc[^1];
                        if (Math.Abs(v.P - last.P) <= 1e-6) acc[^1] = ((last.T + v.T) * 0.5, (last.P + v.P) * 0.5);
                        else acc.Add((v.T, v.P));
                    }
                    return acc;
                });
        // Sorting by time gives the ascending x values Lerp1D needs.
        var ordered = aggregated.OrderBy(x => x.T).ToList();
        if (ordered.Count < 2) { return null; }
        var T = new List<double>();
        var P = new List<double>();
        // Runs of timestamps within 1e-9 collapse to one breakpoint with their mean profile
        // coordinate, so T is strictly ascending.
        double runT = ordered[0].T;
        double sumP = ordered[0].P;
        int cnt = 1;
        for (int i = 1; i < ordered.Count; i++)
        {
            var x = ordered[i];
            // Equality is tested against the first time of the run, so a slow drift of steps each
            // under 1e-9 stays in one run.
            if (Math.Abs(x.T - runT) <= 1e-9) { sumP += x.P; cnt++; }
            else { T.Add(runT); P.Add(sumP / cnt); runT = x.T; sumP = x.P; cnt = 1; }
        }
        T.Add(runT); P.Add(sumP / cnt);
        // Collapsing can leave a single breakpoint, which cannot interpolate.
        if (T.Count < 2) { return null; }
        return ([.. T], [.. P]);
    }

    /// <summary>
    /// Clamped piecewise-linear evaluation over arrays whose x values are ascending. Binary-searches the
    /// segment containing x and interpolates between the bracketing pairs.
    /// </summary>
    private static double Lerp1D(double[] xValues, double[] yValues, double x)
    {
        // Requires non-empty arrays of equal length. Values outside the range return the end
        // values, so a view wider than the data maps to the data's ends.
        int n = xValues.Length;
        if (x <= xValues[0]) return yValues[0];
        if (x >= xValues[n - 1]) return yValues[n - 1];
        // An exact hit returns that breakpoint's y without interpolating.
        int idx = Array.BinarySearch(xValues, x);
        if (idx >= 0) return yValues[idx];
        // The complement of a miss is the first index above x; one less is the bracketing left
        // index. Example: x [0,10,20], y [100,200,400] and x 15 give idx 1, t 0.5, and 300.
        idx = ~idx - 1;
        int hi = idx + 1;
        double denom = xValues[hi] - xValues[idx];
        double t = (x - xValues[idx]) / denom;
        return yValues[idx] + t * (yValues[hi] - yValues[idx]);
    }

    private bool TryMapTimeToProfileRange(double dtMin, double dtMax, out double profMin, out double profMax)
    {
        // The curve is rebuilt from all points on every call, so its cost grows with the point
        // count.
        var curve = BuildTimeToProfileCurve();
        if (curve is null) { profMin = profMax = 0; return false; }
        var (T, Ppf) = curve.Value;
        // The mapped ends are re-sorted because profile coordinate can fall as time rises.
        double t1 = Lerp1D(T, Ppf, dtMin);
        double t2 = Lerp1D(T, Ppf, dtMax);
        profMin = Math.Min(t1, t2);
        profMax = Math.Max(t1, t2);
        return profMax > profMin && double.IsFinite(profMin) && double.IsFinite(profMax);
    }

    private bool TryMapProfileToTimeRange(double profMin, double profMax, out double dtMin, out double dtMax)
    {
        var curve = BuildTimeToProfileCurve();
        if (curve is null) { dtMin = dtMax = 0; return false; }
        var (Tsrc, Psrc) = curve.Value;
        // The curve is re-sorted by profile coordinate so Lerp1D can search it. Equal profile
        // values keep the order of their time breakpoints.
        var byProfile = Enumerable.Range(0, Psrc.Length).OrderBy(i => Psrc[i]).ToArray();
        var Porder = byProfile.Select(i => Psrc[i]).ToArray();
        var Torder = byProfile.Select(i => Tsrc[i]).ToArray();
        double d1 = Lerp1D(Porder, Torder, profMin);
        double d2 = Lerp1D(Porder, Torder, profMax);
        dtMin = Math.Min(d1, d2);
        dtMax = Math.Max(d1, d2);
        return dtMax > dtMin && double.IsFinite(dtMin) && double.IsFinite(dtMax);
    }

    // Hold-over path for a reload with the same load identity: the reload fits first, then this puts
    // the X axis back where the user left it.
    private void RestoreUserXAxisView(double min, double max)
    {
        // Called after the fit and the shared-view adopt, so this restore has the last say over
        // the X axis.
        if (_topXAxis is null || _bottomXAxis is null) return;
        if (!double.IsFinite(min) || !double.IsFinite(max)) return;
        if (!(max > min)) return;
        // The restoring zooms must not reach the sibling sync or be published as gestures.
        _suppressAxisSync = true;
        try
        {
            // Padding is cleared so the restored window shows exactly the saved bounds.
            _topXAxis.MinimumPadding = 0; _topXAxis.MaximumPadding = 0;
            _bottomXAxis.MinimumPadding = 0; _bottomXAxis.MaximumPadding = 0;
            SafeZoom(_topXAxis, min, max);
            SafeZoom(_bottomXAxis, min, max);
        }
        finally { _suppressAxisSync = false; }
        // Records the restored window as the last view for later world fallbacks.
        _hasLastView = true; _lastMin = min; _lastMax = max;
    }

    private static void RestoreUserYAxisView(OxyPlot.Axes.Axis? yAxis, double min, double max)
    {
        if (yAxis == null) return;
        if (!double.IsFinite(min) || !double.IsFinite(max)) return;
        if (!(max > min)) return;
        // A logarithmic axis cannot show a non-positive lower bound, so the saved Y view is
        // discarded in that case.
        if (yAxis is LogarithmicAxis && min <= 0.0) return;
        yAxis.Zoom(min, max);
    }

    /// <summary>
    /// Closes the data-change cycle: flushes pending rebuilds of both panes, fits the X axis, restores
    /// the user's X and Y view when the load identity is unchanged, and re-enables invalidation.
    /// </summary>
    public void EndDataChange()
    {
        // Calling this twice, or without BeginDataChange, does nothing.
        if (!_dataChangeInProgress) return;

        // The prior X and Y views are captured before the flush, because the rebuild and the fit
        // replace them.
        bool viewPreserved = _loadIdentity == _previousLoadIdentity && _topXAxis is not null;
        double priorZoomMin = viewPreserved ? _topXAxis!.ActualMinimum : double.NaN;
        double priorZoomMax = viewPreserved ? _topXAxis!.ActualMaximum : double.NaN;
        var topY0 = viewPreserved ? TopPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left) : null;
        var bottomY0 = viewPreserved ? BottomPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left) : null;
        double priorYMin = topY0?.ActualMinimum ?? double.NaN, priorYMax = topY0?.ActualMaximum ?? double.NaN;
        double priorBottomYMin = bottomY0?.ActualMinimum ?? double.NaN, priorBottomYMax = bottomY0?.ActualMaximum ?? double.NaN;

        // Flush pending rebuilds of both panes.
        TopPlot.FlushRebuild();
        BottomPlot.FlushRebuild();

        FitXAxisToWorld();

        // Release the masks and allow invalidation again.
        _fitPending = false;
        _dataChangeInProgress = false; // Must clear before AdoptCurrentSharedView so ApplySharedView is not blocked.
        AdoptCurrentSharedView();
        // The user's X and Y view comes back only for the same load. A new project or section
        // keeps the fitted or shared view.
        if (viewPreserved)
        {
            RestoreUserXAxisView(priorZoomMin, priorZoomMax);
            _suppressAxisSync = true;
            try
            {
                RestoreUserYAxisView(TopPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left), priorYMin, priorYMax);
                RestoreUserYAxisView(BottomPlot.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left), priorBottomYMin, priorBottomYMax);
            }
            finally { _suppressAxisSync = false; }
        }
        // Invalidation is lifted only after every axis has its final range, so the panes draw once
        // in the final state.
        TopPlot.SuppressPlotInvalidation = false;
        BottomPlot.SuppressPlotInvalidation = false;
        // Sync stays muted until the Updated handlers have absorbed two redraws; see the render
        // countdown field.
        _suppressAxisSync = true;
        _suppressSyncRenderCount = 2; // Two pending updates (Top & Bottom) to absorb before unlocking sync
        TopPlot.Plot.InvalidatePlot(updateData: true);
        BottomPlot.Plot.InvalidatePlot(updateData: true);
        // AxisChanged handlers resume publishing from here on.
        _loading = false;
        _logger.LogDebug("Data change applied to both plots (view preserved: {ViewPreserved})", viewPreserved);
    }

    /// <summary>
    /// Returns the data plot to a known zoom without switching plots or reapplying filter decisions.
    /// </summary>
    private async Task ResetViewAsync()
    {
        // The panes are masked so the clears, rebuilds and fit draw once, in the finally block.
        TopPlot.SuppressPlotInvalidation = true;
        BottomPlot.SuppressPlotInvalidation = true;
        try
        {
            await TopPlot.ClearCustomYAxisBoundsAsync(invalidateVisualTree: false);
            await BottomPlot.ClearCustomYAxisBoundsAsync(invalidateVisualTree: false);
            TopPlot.FlushRebuild();
            BottomPlot.FlushRebuild();
            // Cancels any queued fit so it cannot run after this reset.
            _fitPending = false;
            // The fitted view is published as a user gesture so other hosts follow, and the
            // group's current view is not adopted, which would undo the reset.
            FitXAxisToWorld(adoptSharedView: false, publishAsUserView: true);
        }
        finally
        {
            // The masks are lifted and both panes redraw even when the reset throws.
            TopPlot.SuppressPlotInvalidation = false;
            BottomPlot.SuppressPlotInvalidation = false;
            TopPlot.Plot.InvalidatePlot(updateData: true);
            BottomPlot.Plot.InvalidatePlot(updateData: true);
        }
    }

    private async void OnResetViewRequested(object? sender, EventArgs e)
    {
        // Exceptions are caught and logged here, because an async void handler has no caller to
        // receive them.
        try { await ResetViewAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Failed to reset the data plot view"); }
    }

    private void ScheduleFit()
    {
        // The flag lets EndDataChange or a reset cancel the posted fit, and tells ApplySharedView
        // to hold off until the fit has run.
        _fitPending = true;
        // Posted to the dispatcher so several rebuilds in one pass each post a fit, while the ones
        // after the first find the flag cleared and return.
        _dispatcher.Post(() =>
        {
            if (!_fitPending) return;
            _fitPending = false;
            FitXAxisToWorld();
        });
    }

    public XAxisMode SelectedXAxisMode
    {
        get => _xMode;
        set
        {
            if (_xMode == value) return;
            _xMode = value;
            // Both panes get the mode before rebuilding, so they lay out points at the new mode's
            // X values.
            TopPlot.XAxisMode = value;
            BottomPlot.XAxisMode = value;
            // The panes redraw their points at the new mode's X values before the fit.
            TopPlot.Rebuild();
            BottomPlot.Rebuild();
            OnPropertyChanged(nameof(SelectedXAxisMode));
            // Refits to the new mode's world, then adopts any group view for that mode.
            FitXAxisToWorld();
        }
    }

    public MomentType SelectedMoment
    {
        get => _moment;
        set
        {
            if (_moment == value) return;
            _moment = value;
            TopPlot.Moment = value;
            BottomPlot.Moment = value;
            OnPropertyChanged(nameof(SelectedMoment));
            // Scans both gate lists for the smallest finite profile coordinate of unfiltered
            // points; the result stays local.
            UpdateProfileOffset();
            // During a data change the fit is left to EndDataChange.
            if (!_dataChangeInProgress) FitXAxisToWorld();
        }
    }

    /// <summary>
    /// Records which load the next redraw belongs to, without performing one. Always call this,
    /// even when the view stays open: it is what a named project reload compares against.
    /// </summary>
    public void SetLoadIdentity(int projectId, PlotSection? section) =>
        _loadIdentity = new AxisLoadIdentity(projectId, section);

    /// <summary>
    /// Also called from SetData when no change is open, so a lone SetData still has to be closed by
    /// EndDataChange.
    /// </summary>
    public void BeginDataChange()
    {
        // Snapshot taken here so EndDataChange can compare it with any SetLoadIdentity call made
        // during the change.
        _previousLoadIdentity = _loadIdentity;
        _dataChangeInProgress = true;
        _loading = true;
        TopPlot.SuppressPlotInvalidation = true;
        BottomPlot.SuppressPlotInvalidation = true;
    }

    /// <summary>
    /// Applies gates to both panes, starting a data change if none is in progress. The change is
    /// completed by <see cref="EndDataChange"/>.
    /// </summary>
    public void SetData(IEnumerable<Gate>? raw, IEnumerable<Gate>? station)
    {
        if (!_dataChangeInProgress) BeginDataChange();

        // The inputs are copied into new lists, and null becomes empty, so later changes to the
        // caller's sequences do not reach the host.
        _rawGates = raw?.ToList() ?? [];
        _stationGates = station?.ToList() ?? [];
        // The GPS index is rebuilt on every SetData, and its version goes up each time.
        RebuildLiveGpsIndex();

        // Top pane gets raw gates, bottom pane gets station gates; this fixed pairing matches
        // SelectNearestPoint and ClearHover.
        TopPlot.SetGates(_rawGates, false);
        BottomPlot.SetGates(_stationGates, false);
        // Station lookups read only station gates, so they are rebuilt after those are replaced.
        BuildStationLookups();

        UpdateProfileOffset();
        // The bounds are computed now so the fit in EndDataChange, and any earlier query, use the
        // new data.
        ComputeWorldBounds();
    }

    /// <summary>
    /// Forwards to the sequence overload, which copies the lists.
    /// </summary>
    public void SetData(IReadOnlyList<Gate>? rawGates, IReadOnlyList<Gate>? stationGates) =>
        SetData(rawGates?.AsEnumerable(), stationGates?.AsEnumerable());

    /// <summary>
    /// Every mode other than GPS time maps to the profile mode, station index included.
    /// </summary>
    private static XSharedAxisMode ToContract(XAxisMode m) => m switch
    {
        XAxisMode.GpsTimestamp => XSharedAxisMode.GpsTimeStamp,
        _ => XSharedAxisMode.ProfileCoordinate,
    };

    private void UpdateProfileOffset()
    {
        double offset = double.PositiveInfinity;
        foreach (var gate in _stationGates)
        foreach (var dp in gate.DataPoints)
        {
            if (!dp.IsFiltered && double.IsFinite(dp.GetXAsDouble(XAxisMode.ProfileCoordinate)))
                offset = Math.Min(offset, dp.GetXAsDouble(XAxisMode.ProfileCoordinate));
        }
        foreach (var gate in _rawGates)
        foreach (var dp in gate.DataPoints)
        {
            if (!dp.IsFiltered && double.IsFinite(dp.GetXAsDouble(XAxisMode.ProfileCoordinate)))
                offset = Math.Min(offset, dp.GetXAsDouble(XAxisMode.ProfileCoordinate));
        }
    }

    /// <summary>
    /// Each unsubscribe step has its own try block, so a failure detaching the axis handlers still
    /// lets the group subscription be disposed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // The handlers are detached only if they were wired and both axes are known.
            if (_axisSyncWired && _topXAxis is not null && _bottomXAxis is not null)
            {
                _topXAxis.AxisChanged -= _topAxisChangedHandler;
                _bottomXAxis.AxisChanged -= _bottomAxisChangedHandler;
                TopPlot.Plot.Updated -= _topUpdatedHandler;
                BottomPlot.Plot.Updated -= _bottomUpdatedHandler;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to detach axis sync handlers on dispose");
        }

        try
        {
            // Nulling the subscription makes a second Dispose call a no-op for this step.
            _axisSubscription?.Dispose();
            _axisSubscription = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception occurred while trying to unsubscribe from the axis sync group");
        }
    }

    private static void SafeConfigureAxis(OxyPlot.Axes.Axis axis, double absMin, double absMax)
    {
        // Reversed limits are swapped instead of rejected.
        if (absMax < absMin) (absMin, absMax) = (absMax, absMin);
        // Limits closer than 1e-12 are spread to exactly that width around their midpoint, so
        // OxyPlot never gets zero-width absolute bounds.
        if (absMax - absMin < 1e-12)
        {
            double mid = 0.5 * (absMin + absMax);
            absMin = mid - 5e-13;
            absMax = mid + 5e-13;
        }
        double span = Math.Max(absMax - absMin, 1e-12);
        axis.AbsoluteMinimum = absMin;
        axis.AbsoluteMaximum = absMax;
        // Zoom is limited to 1/500 of the span. Example: 0..100 gives a minimum range of 0.2 and a
        // maximum of 100. The next line keeps MinimumRange from exceeding the span at the 1e-12
        // floor.
        double minRange = Math.Max(span / 500.0, 1e-12);
        if (minRange > span) minRange = Math.Max(1e-12, span - 1e-12);
        axis.MinimumRange = minRange;
        axis.MaximumRange = Math.Max(span, minRange);
    }

    private static void SafeZoom(OxyPlot.Axes.Axis axis, double min, double max)
    {
        // A NaN request leaves the axis unchanged.
        if (double.IsNaN(min) || double.IsNaN(max)) return;
        if (max < min) (min, max) = (max, min);

        double absMin = axis.AbsoluteMinimum;
        double absMax = axis.AbsoluteMaximum;
        // An axis without usable absolute limits gets them from the request plus 3%. Example:
        // 10..20 gives limits of about 9.7..20.3.
        if (!double.IsFinite(absMin) || !double.IsFinite(absMax) || !(absMax > absMin))
        {
            double pad = Math.Max(max - min, 1e-12) * 0.03 + 1e-12;
            absMin = min - pad;
            absMax = max + pad;
            if (absMax - absMin < 1e-12)
            {
                double mid = 0.5 * (absMin + absMax);
                absMin = mid - 5e-13;
                absMax = mid + 5e-13;
            }
            axis.AbsoluteMinimum = absMin;
            axis.AbsoluteMaximum = absMax;
        }

        double span = absMax - absMin;
        // Gives up when the span is not finite or is below 1e-12.
        if (!double.IsFinite(span) || span < 1e-12) return;

        // An unset or non-positive MinimumRange falls back to 1/500 of the span and is kept within
        // [1e-12, span].
        double minRange = axis.MinimumRange;
        if (!double.IsFinite(minRange) || minRange <= 0.0) minRange = span / 500.0;
        if (minRange > span) minRange = span;
        if (minRange < 1e-12) minRange = 1e-12;
        axis.MinimumRange = minRange;
        axis.MaximumRange = Math.Max(span, minRange);

        // The window width stays between MinimumRange and the span, centred on the request.
        double width = Math.Min(span, Math.Max(minRange, max - min));
        double center = 0.5 * (min + max);
        double zoomMin = center - 0.5 * width;
        double zoomMax = center + 0.5 * width;
        // A window past either limit is shifted back, keeping its width. Example: limits 0..100
        // and a request of 95..110 give width 15, shifted to 85..100.
        if (zoomMin < absMin) { zoomMax += absMin - zoomMin; zoomMin = absMin; }
        if (zoomMax > absMax) { zoomMin -= zoomMax - absMax; zoomMax = absMax; }
        if (zoomMin < absMin) zoomMin = absMin;
        if (zoomMax > absMax) zoomMax = absMax;
        // If the window is still narrower than MinimumRange after clamping, the whole absolute
        // range is shown.
        if (zoomMax - zoomMin < minRange) { zoomMin = absMin; zoomMax = absMax; }
        axis.Zoom(zoomMin, zoomMax);
    }

    private void RebuildLiveGpsIndex()
    {
        _liveGpsIndex = LiveGpsIndex.Create(_rawGates, _stationGates);
        // The version rises even when the new index holds the same samples.
        _liveGpsIndexVersion++;
    }

    /// <summary>
    /// Holds one SourceIndex for raw gates and one for station gates, and answers a lookup from
    /// whichever is closer.
    /// </summary>
    private sealed class LiveGpsIndex
    {
        private readonly SourceIndex _raw;
        private readonly SourceIndex _station;

        private LiveGpsIndex(SourceIndex raw, SourceIndex station)
        {
            _raw = raw;
            _station = station;
        }

        /// <summary>
        /// Empty only when both sources lack every valid sample; HasLiveGpsSamples reads this.
        /// </summary>
        public bool IsEmpty => _raw.IsEmpty && _station.IsEmpty;

        public static LiveGpsIndex Create(IReadOnlyList<Gate> raw, IReadOnlyList<Gate> station) =>
            new(SourceIndex.Create(raw), SourceIndex.Create(station));

        public static LiveGpsIndex Empty { get; } = new(SourceIndex.Empty, SourceIndex.Empty);

        // Station wins ties by design.
        public (double UtmX, double UtmY, long ProjectId)? FindNearest(double xPosition, XAxisMode mode)
        {
            var fromStation = _station.FindNearest(xPosition, mode);
            var fromRaw = _raw.FindNearest(xPosition, mode);
            if (fromStation is not null && fromRaw is not null)
            {
                // Both results carry a delta measured in the same mode's X units, so comparing
                // them is meaningful.
                var chosen = fromStation.Value.Delta <= fromRaw.Value.Delta ? fromStation.Value : fromRaw.Value;
                return (chosen.UtmX, chosen.UtmY, chosen.ProjectId);
            }
            // With one source empty, the other source's answer is used as it is.
            var single = fromStation ?? fromRaw;
            return single is null ? null : (single.Value.UtmX, single.Value.UtmY, single.Value.ProjectId);
        }
    }

    private sealed class SourceIndex
    {
        // One ascending array per axis mode, so every mode answers a lookup in O(log n). A single shared
        // array with per-mode coordinates cannot be binary-searched: an ascending distance is not, in
        // general, an ascending GPS-time coordinate.
        private readonly IndexedSample[] _profileCoordinates;
        private readonly IndexedSample[] _stationIndices;
        private readonly IndexedSample[] _timestamps;

        private SourceIndex(IndexedSample[] profileCoordinates, IndexedSample[] stationIndices, IndexedSample[] timestamps)
        {
            _profileCoordinates = profileCoordinates;
            _stationIndices = stationIndices;
            _timestamps = timestamps;
        }

        /// <summary>
        /// Every sample with valid UTM data enters the profile and station arrays, so an empty
        /// index means no point had valid UTM data.
        /// </summary>
        public bool IsEmpty => _profileCoordinates.Length == 0 && _stationIndices.Length == 0 && _timestamps.Length == 0;

        public static SourceIndex Empty { get; } =
            new([], [], []);

        public static SourceIndex Create(IReadOnlyList<Gate> gates)
        {
            // An empty gate list returns the shared Empty instance.
            if (gates.Count == 0) return Empty;

            // Keyed by coordinate, first sample wins: a later duplicate at the same key does not
            // displace it.
            var byProfileCoordinate = new Dictionary<double, IndexedSample>();
            var byStationIndex = new Dictionary<double, IndexedSample>();
            var byTimestamp = new Dictionary<double, IndexedSample>();

            // Encounter order counts every point, including those rejected below, and is used only
            // to break ties between equal distances.
            int encounterOrder = 0;
            foreach (var gate in gates)
            foreach (var dp in gate.DataPoints)
            {
                int order = encounterOrder++;
                // Points with non-finite UTM values, values beyond the limits, or a non-positive
                // project id are skipped for all three modes.
                if (!TryGetValidUtm(dp, out var utmX, out var utmY, out var projectId)) continue;
                TryAdd(byProfileCoordinate, dp.Distance, utmX, utmY, projectId, order);
                // Points without a station index collapse to one zero entry.
                TryAdd(byStationIndex, dp.StationIndex ?? 0, utmX, utmY, projectId, order);
                // Time keys use OxyPlot's date scale, matching the X values of the time-mode axes.
                TryAdd(byTimestamp, DateTimeAxis.ToDouble(dp.GpsTimestamp.UtcDateTime), utmX, utmY, projectId, order);
            }

            return new SourceIndex(
                ToSortedArray(byProfileCoordinate),
                ToSortedArray(byStationIndex),
                ToSortedArray(byTimestamp));
        }

        private static void TryAdd(Dictionary<double, IndexedSample> samples, double x, double utmX, double utmY, long projectId, int encounterOrder)
        {
            if (!double.IsFinite(x)) return;
            // A non-finite coordinate is skipped for that mode only; the sample can still enter
            // the other modes.
            samples.TryAdd(x, new IndexedSample(x, utmX, utmY, projectId, encounterOrder));
        }

        /// <summary>
        /// Sorted by X so FindNearest can binary-search. The dictionary keys make X unique within
        /// each array.
        /// </summary>
        private static IndexedSample[] ToSortedArray(Dictionary<double, IndexedSample> samples) =>
            samples.Values.OrderBy(sample => sample.X).ToArray();

        public NearestSample? FindNearest(double xPosition, XAxisMode mode)
        {
            // Any unrecognised mode is looked up in the profile array.
            var samples = mode switch
            {
                XAxisMode.ProfileCoordinate => _profileCoordinates,
                XAxisMode.StationIndex => _stationIndices,
                XAxisMode.GpsTimestamp => _timestamps,
                _ => _profileCoordinates,
            };
            if (samples.Length == 0) return null;

            // Example: X [10, 20] and a query of 15 give index 1. Both neighbours are 5 away, so
            // the one seen earlier wins. A query of 5 returns 10 with a delta of 5.
            int right = LowerBound(samples, xPosition);
            // A query before the first or after the last sample clamps to that end, with the full
            // distance as its delta.
            if (right == 0) return ToNearest(samples[0], xPosition);
            if (right == samples.Length) return ToNearest(samples[^1], xPosition);

            var left = samples[right - 1];
            var candidate = samples[right];
            double leftDistance = Math.Abs(xPosition - left.X);
            double rightDistance = Math.Abs(candidate.X - xPosition);
            // Equal deltas keep the earlier-encountered sample.
            var chosen = leftDistance < rightDistance || (leftDistance == rightDistance && left.EncounterOrder <= candidate.EncounterOrder)
                ? left
                : candidate;
            return ToNearest(chosen, xPosition);
        }

        // First index whose X is >= xPosition.
        private static int LowerBound(IndexedSample[] samples, double xPosition)
        {
            // Standard lower bound over [lo, hi); mid is computed as lo + (hi - lo) / 2, which
            // cannot overflow.
            int lo = 0;
            int hi = samples.Length;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (samples[mid].X < xPosition) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }

        /// <summary>
        /// Delta is the absolute X distance in the mode's units, which LiveGpsIndex compares across
        /// sources.
        /// </summary>
        private static NearestSample ToNearest(IndexedSample sample, double xPosition) =>
            new(sample.UtmX, sample.UtmY, sample.ProjectId, Math.Abs(sample.X - xPosition));
    }

    /// <summary>
    /// A GPS sample keyed by its X in one mode, with its position in the gate walk used for
    /// tie-breaks.
    /// </summary>
    private readonly record struct IndexedSample(double X, double UtmX, double UtmY, long ProjectId, int EncounterOrder);

    /// <summary>
    /// A lookup result: position, project and how far its X was from the query.
    /// </summary>
    private readonly record struct NearestSample(double UtmX, double UtmY, long ProjectId, double Delta);

    /// <summary>
    /// Uses the host's current X mode, so a caller passes an X in the axis units it is showing.
    /// </summary>
    public (double utmX, double utmY, long projectId)? FindNearestGpsAtX(double xPosition) => FindNearestGpsAtX(xPosition, _xMode);

    internal (double utmX, double utmY, long projectId)? FindNearestGpsAtX(double xPosition, XAxisMode mode)
    {
        // NaN or infinite queries return null, so no lookup runs on them.
        if (!double.IsFinite(xPosition)) return null;
        return _liveGpsIndex.FindNearest(xPosition, mode);
    }

    private static bool TryGetValidUtm(DataPoint point, out double utmX, out double utmY, out long projectId)
    {
        // Missing UTM values become NaN and a missing project id becomes 0, so the checks below
        // reject them.
        utmX = point.UtmX ?? double.NaN;
        utmY = point.UtmY ?? double.NaN;
        projectId = point.ProjectId ?? 0L;
        return double.IsFinite(utmX) &&
               double.IsFinite(utmY) &&
               Math.Abs(utmX) <= MaxAbsUtmX &&
               Math.Abs(utmY) <= MaxAbsUtmY &&
               projectId > 0L;
    }

    /// <summary>
    /// Clears all point, gate, and station-marker selections across both panes.
    /// </summary>
    public void ClearSelections()
    {
        // Visuals are cleared on both panes first, and the event is raised only if some stored
        // selection actually changed.
        bool changed = false;
        TopPlot.ClearSelectionVisuals(true);
        BottomPlot.ClearSelectionVisuals(true);
        // Both selection kinds are cleared for both sources, combined with non-short-circuit |= so
        // every call runs.
        changed |= UpdateStationSelection(SourceType.RawStack, null);
        changed |= UpdateStationSelection(SourceType.StationStack, null);
        changed |= UpdatePointSelection(SourceType.RawStack, null);
        changed |= UpdatePointSelection(SourceType.StationStack, null);
        ClearSelectionBand();
        if (changed) RaiseSelectionChanged();
    }

    private void ReapplySelectionAfterRebuild(DataPlotDisplayViewModel pane)
    {
        // Only a pane whose source had a point selection is checked; other selections are left
        // alone.
        if (!_pointSelectionBySource.TryGetValue(pane.DisplaySource, out var existing)) return;
        // The stored selection is replaced by the metadata the pane returns from ReselectPoints,
        // which can drop points the rebuild removed.
        var survived = pane.ReselectPoints(existing);
        // A single | so both updates run even when the first reports a change.
        bool changed = UpdateStationSelection(pane.DisplaySource, survived)
                     | UpdatePointSelection(pane.DisplaySource, survived);
        // The band goes when no point is selected in any source.
        if (_currentPointSelection.Count == 0) ClearSelectionBand();
        if (changed) RaiseSelectionChanged();
    }
    /// <summary>
    /// Range selection across both panes. Returns whether any pane hit a point, and raises
    /// SelectedStationsChanged only when a stored selection changed.
    /// </summary>
    public bool SelectPointsInXRange(DataPlotDisplayViewModel source, double minX, double maxX, bool additive)
    {
        // Single-pick markers and cross bands never survive a range selection.
        ClearCrossHighlights();
        var panes = new List<DataPlotDisplayViewModel> { TopPlot, BottomPlot };

        // A non-additive selection starts from clear visuals on both panes; an additive one keeps
        // them.
        if (!additive)
        {
            panes.ForEach(d => d.ClearSelectionVisuals(true));
        }

        // Hits are grouped by source, because both panes can show the same source and their hits
        // then merge into one selection.
        var hitsBySource = new Dictionary<SourceType, List<PlotPointMetadata>>();
        foreach (var pane in panes)
        {
            var hits = pane.GetPointsInXRange(minX, maxX, additive);
            if (hits.Count == 0) continue;
            if (!hitsBySource.TryGetValue(pane.DisplaySource, out var bucket))
            {
                bucket = [];
                hitsBySource[pane.DisplaySource] = bucket;
            }
            bucket.AddRange(hits);
        }

        bool anyStationsSelected = false;
        bool anyPointsHit = hitsBySource.Count > 0;
        // Each distinct source shown by either pane is visited once, whether or not it was hit.
        foreach (var displaySource in panes.Select(d => d.DisplaySource).Distinct())
        {
            if (!hitsBySource.TryGetValue(displaySource, out var meta))
            {
                // In a non-additive selection, a displaySource with no hits loses its previous selection.
                // An additive selection keeps it.
                if (!additive)
                {
                    anyStationsSelected |= UpdateStationSelection(displaySource, null);
                    anyStationsSelected |= UpdatePointSelection(displaySource, null);
                }
                continue;
            }

            // Duplicates are removed first, because two panes of the same source can return the
            // same metadata.
            var deduped = Deduplicate(meta);
            // Additive mode keeps the existing order and appends only new entries.
            var merged = additive ? MergeWithExisting(displaySource, deduped) : deduped;
            anyStationsSelected |= UpdateStationSelection(displaySource, merged);
            anyStationsSelected |= UpdatePointSelection(displaySource, merged);
        }

        // The band follows the range the source pane last reported, or is cleared when it reported
        // none.
        UpdateSelectionBandFromDisplay(source);
        if (anyStationsSelected) RaiseSelectionChanged();
        return anyPointsHit;
    }

    /// <summary>
    /// Keeps the first occurrence of each item in input order, using PlotPointMetadata equality.
    /// </summary>
    private static IReadOnlyList<PlotPointMetadata> Deduplicate(List<PlotPointMetadata> metadata)
    {
        var unique = new List<PlotPointMetadata>(metadata.Count);
        var seen = new HashSet<PlotPointMetadata>();
        foreach (var meta in metadata)
        {
            if (seen.Add(meta)) unique.Add(meta);
        }
        return unique;
    }

    private IReadOnlyList<PlotPointMetadata> MergeWithExisting(SourceType source, IReadOnlyList<PlotPointMetadata> metadata)
    {
        // With nothing stored for the source, the new metadata is returned as it is, with no copy.
        if (!_pointSelectionBySource.TryGetValue(source, out var existing) || existing.Count == 0)
        {
            return metadata;
        }

        // Existing entries keep their order, and new entries are appended only if not already
        // present.
        var merged = new List<PlotPointMetadata>(existing);
        var seen = new HashSet<PlotPointMetadata>(existing);
        foreach (var meta in metadata)
        {
            if (seen.Add(meta)) merged.Add(meta);
        }
        return merged;
    }

    /// <summary>
    /// Rectangle selection in one pane. The selection is then carried to panes showing the same
    /// source and moment, and cleared elsewhere. Returns false when the rectangle is degenerate or
    /// hits nothing.
    /// </summary>
    public bool SelectPointsInScreenRect(DataPlotDisplayViewModel source, Avalonia.Rect screenRect, bool additive = false)
    {
        // Single-pick markers and cross bands are removed whatever the outcome.
        ClearCrossHighlights();

        var panes = new List<DataPlotDisplayViewModel> { TopPlot, BottomPlot };
        var otherPanes = panes.Where(p => p != source).ToList();
        // Panes other than the source showing the same source and moment. They get the source's
        // selection mirrored instead of their own hit test.
        var sameSourcePanes = panes.Where(p => p != source && p.DisplaySource == source.DisplaySource && p.Moment == source.Moment).ToList();
        if (!additive)
        {
            source.ClearSelectionVisuals(false);
            otherPanes.ForEach(d => d.ClearSelectionVisuals(true));
        }

        // A rectangle under one pixel wide or tall is treated as a click on empty space.
        if (screenRect.Width < 1 || screenRect.Height < 1)
        {
            // A degenerate rectangle clears this source's selection.
            bool changed2 = UpdateStationSelection(source.DisplaySource, null) | UpdatePointSelection(source.DisplaySource, null);
            UpdateSelectionBandFromDisplay(source);
            otherPanes.ForEach(o => o.ClearSelectionVisuals(true));
            if (changed2) RaiseSelectionChanged();
            return false;
        }

        // Only the source pane is hit-tested; other panes get the result through mirroring.
        var metadata = source.GetPointsInScreenRect(screenRect, additive);
        if (metadata.Count == 0)
        {
            bool hadSelection = UpdateStationSelection(source.DisplaySource, null) | UpdatePointSelection(source.DisplaySource, null);
            UpdateSelectionBandFromDisplay(source);
            otherPanes.ForEach(o => o.ClearSelectionVisuals(true));
            if (hadSelection) RaiseSelectionChanged();
            return false;
        }

        // Additive mode merges with what the source already had.
        var pointSelectionSnapshot = additive ? MergeWithExisting(source.DisplaySource, metadata) : metadata;
        var anyStationsSelected = UpdateStationSelection(source.DisplaySource, pointSelectionSnapshot);
        var anyPointsSelected = UpdatePointSelection(source.DisplaySource, pointSelectionSnapshot);
        // A rectangle selection belongs to a single source, so the other source's selections are
        // cleared.
        var clearedOtherSources = ClearOtherSourceSelections(source.DisplaySource);
        // Panes showing the other source lose their visuals.
        otherPanes.Where(d => d.DisplaySource != source.DisplaySource).ToList().ForEach(d => d.ClearSelectionVisuals(true));
        if (sameSourcePanes.Count > 0)
        {
            var points = source.LastMultiSelectedPoints;
            var disabled = source.LastMultiSelectedPointsDisabled;
            // Mirroring needs both the pane's last points and their disabled flags. If either is
            // missing, the same-source panes are cleared.
            if (points is { Count: > 0 } && disabled is not null)
                sameSourcePanes.ForEach(d => d.MirrorMultiSelection(points, disabled));
            else
                sameSourcePanes.ForEach(o => o.ClearSelectionVisuals(true));
        }
        if (anyStationsSelected || anyPointsSelected || clearedOtherSources) RaiseSelectionChanged();
        // True even when the stored selection did not change, because the rectangle hit points.
        return true;
    }

    /// <summary>
    /// Picks the point nearest a screen position in the pane for this source, within tolerancePx.
    /// It places an X-axis marker on that pane and a cross band on the other pane.
    /// </summary>
    public bool SelectNearestPoint(SourceType source, double px, double py, double tolerancePx = 12.0)
    {
        // RawStack maps to the top pane and every other source to the bottom pane.
        var pane = source == SourceType.RawStack ? TopPlot : BottomPlot;
        var other = source == SourceType.RawStack ? BottomPlot : TopPlot;
        
        // Clear this pane's axis marker and the band it placed on the other pane
        if (source == SourceType.RawStack)
        {
            if (_topXAxisPoint != null)
            {
                pane.Plot.Annotations.Remove(_topXAxisPoint);
                _topXAxisPoint = null;
            }
            if (_bottomCrossBand != null)
            {
                other.Plot.Annotations.Remove(_bottomCrossBand);
                _bottomCrossBand = null;
            }
        }
        else
        {
            if (_bottomXAxisPoint != null)
            {
                pane.Plot.Annotations.Remove(_bottomXAxisPoint);
                _bottomXAxisPoint = null;
            }
            if (_topCrossBand != null)
            {
                other.Plot.Annotations.Remove(_topCrossBand);
                _topCrossBand = null;
            }
        }
        
        // A miss, or a hit without a recorded point, clears this source's selection and the other
        // pane's visuals, then redraws both.
        if (!pane.SelectNearestPoint(px, py, tolerancePx) || pane.LastSelectedPoint is not { } hit)
        {
            // A single | so both updates run.
            bool changed = UpdateStationSelection(source, null) | UpdatePointSelection(source, null);
            UpdateSelectionBandFromDisplay(pane);
            other.ClearSelectionVisuals(true);
            if (changed) RaiseSelectionChanged();
            pane.Plot.InvalidatePlot(false);
            other.Plot.InvalidatePlot(false);
            return false;
        }

        double closestX = hit.X;
        // Without metadata the pick is shown but not stored as a selection.
        PlotPointMetadata[]? metadata = pane.LastSelectedMetadata is not null ? [pane.LastSelectedMetadata] : null;

        var selectionChanged = false;
        if (metadata is not null)
        {
            bool anyStationsSelected = UpdateStationSelection(source, metadata);
            selectionChanged = UpdatePointSelection(source, metadata);
            bool clearedOtherSources = ClearOtherSourceSelections(source);
            UpdateSelectionBandFromDisplay(pane);
            if (anyStationsSelected || selectionChanged || clearedOtherSources) RaiseSelectionChanged();
        }
        else
        {
            UpdateSelectionBandFromDisplay(pane);
        }

        // The pick is mirrored only when both panes show the same source and moment. Otherwise a
        // point at the same screen position would be a different datum.
        if (ArePanesShowingSameData() &&
            pane.LastSelectedPoint is { } selectedPoint)
            other.MirrorSingleSelection(selectedPoint,
                pane.LastSelectedMetadata?.IsFiltered ?? false);
        else
            other.ClearSelectionVisuals(true);

        // The cross band is sized from the other pane's current X range, so it looks the same
        // width at any zoom.
        var otherAxisBottom = other.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        if (otherAxisBottom is not null)
        {
            double otherRange = otherAxisBottom.ActualMaximum - otherAxisBottom.ActualMinimum;
            if (double.IsFinite(otherRange) && otherRange > 0)
            {
                // Half-width of 0.5% of the visible range. Example: a range of 200 gives a band of
                // closestX ± 1.
                double xOffset = otherRange * 0.005;
                var selectionAnnotation = new RectangleAnnotation
                {
                    MinimumX = closestX - xOffset,
                    MaximumX = closestX + xOffset,
                    Fill = OxyColor.FromAColor(50, OxyColors.SteelBlue),
                    Layer = AnnotationLayer.BelowSeries,
                    StrokeThickness = 0
                };
                if (source == SourceType.RawStack)
                    _bottomCrossBand = selectionAnnotation;
                else
                    _topCrossBand = selectionAnnotation;
                other.Plot.Annotations.Add(selectionAnnotation);
                other.Plot.InvalidatePlot(false);
            }
        }

        var axisLeft = pane.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
        var yAxis = pane.Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
        if (axisLeft is not null && yAxis is not null)
        {
            // One pixel above the bottom of the plot area, converted to a data Y with the pane's
            // left axis, so the marker sits on the X axis line.
            double axisTopY = pane.Plot.PlotArea.Bottom - 1;
            double axisY = yAxis.InverseTransform(axisTopY);
            var pointAnnotation = new PointAnnotation
            {
                X = closestX,
                Y = axisY,
                Shape = MarkerType.Circle,
                Size = 5,
                Fill = OxyColors.White,
                Stroke = OxyColors.Red,
                StrokeThickness = 2,
                Tag = "xaxis-point"
            };
            if (source == SourceType.RawStack)
                _topXAxisPoint = pointAnnotation;
            else
                _bottomXAxisPoint = pointAnnotation;
            pane.Plot.Annotations.Add(pointAnnotation);
            pane.Plot.InvalidatePlot(false);
        }

        // True once a point was hit, even when the stored selection did not change.
        return true;
    }

    /// <summary>
    /// Leaves the other pane's cross band in place; only this pane's hover and axis marker are
    /// cleared.
    /// </summary>
    public void ClearHover(SourceType source)
    {
        var pane = source == SourceType.RawStack ? TopPlot : BottomPlot;
        pane.ClearHover();
        // Remove only the marker belonging to this source's pane
        if (source == SourceType.RawStack)
        {
            if (_topXAxisPoint != null)
            {
                pane.Plot.Annotations.Remove(_topXAxisPoint);
                _topXAxisPoint = null;
            }
        }
        else
        {
            if (_bottomXAxisPoint != null)
            {
                pane.Plot.Annotations.Remove(_bottomXAxisPoint);
                _bottomXAxisPoint = null;
            }
        }
        // Redraws even when no marker was present.
        pane.Plot.InvalidatePlot(false);
    }

    /// <summary>
    /// Detaches all four single-pick annotations, without redrawing.
    /// </summary>
    private void ClearCrossHighlights()
    {
        if (_topXAxisPoint != null)
        {
            TopPlot.Plot.Annotations.Remove(_topXAxisPoint);
            _topXAxisPoint = null;
        }
        if (_bottomXAxisPoint != null)
        {
            BottomPlot.Plot.Annotations.Remove(_bottomXAxisPoint);
            _bottomXAxisPoint = null;
        }
        if (_topCrossBand != null)
        {
            TopPlot.Plot.Annotations.Remove(_topCrossBand);
            _topCrossBand = null;
        }
        if (_bottomCrossBand != null)
        {
            BottomPlot.Plot.Annotations.Remove(_bottomCrossBand);
            _bottomCrossBand = null;
        }
    }

    private void UpdateSelectionBandFromDisplay(DataPlotDisplayViewModel sourceDisplay)
    {
        // A source pane without a reported multi-selection range clears the band from both panes.
        if (sourceDisplay.LastMultiSelectionRange is not (double minX, double maxX))
        {
            ClearSelectionBand();
            return;
        }

        // Band fill comes from the theme.
        EnsureSelectionBandTheme();

        // The same range is drawn on both panes, since they share the X axis.
        ApplySelectionBand(TopPlot, ref _topSelectionBand, minX, maxX);
        ApplySelectionBand(BottomPlot, ref _bottomSelectionBand, minX, maxX);
    }

    private void ApplySelectionBand(DataPlotDisplayViewModel target, ref OxyPlot.Annotations.RectangleAnnotation? annotation, double minX, double maxX)
    {
        // A non-finite range removes the band instead of drawing it.
        if (!double.IsFinite(minX) || !double.IsFinite(maxX))
        {
            RemoveSelectionBand(target, ref annotation);
            return;
        }

        // Reversed ends are swapped; equal ends remove the band.
        if (maxX < minX) (minX, maxX) = (maxX, minX);
        if (!(maxX > minX))
        {
            RemoveSelectionBand(target, ref annotation);
            return;
        }

        EnsureSelectionBandTheme();

        var plot = target.Plot;
        // The annotation is created once and reused, and its bounds and fill are updated on each
        // call.
        annotation ??= new RectangleAnnotation
        {
            Layer = AnnotationLayer.BelowSeries,
            StrokeThickness = 0,
            ClipByXAxis = true,
            ClipByYAxis = true
        };
        annotation.Fill = _selectionBandFill;
        annotation.MinimumX = minX;
        annotation.MaximumX = maxX;
        annotation.MinimumY = double.NaN;
        annotation.MaximumY = double.NaN;
        // Added only once, so repeated updates do not stack copies.
        if (!plot.Annotations.Contains(annotation)) plot.Annotations.Add(annotation);
        plot.InvalidatePlot(false);
    }

    /// <summary>
    /// Does nothing when no band exists, so calling it twice is harmless.
    /// </summary>
    private void RemoveSelectionBand(DataPlotDisplayViewModel target, ref OxyPlot.Annotations.RectangleAnnotation? annotation)
    {
        if (annotation is null) return;
        target.Plot.Annotations.Remove(annotation);
        annotation = null;
        target.Plot.InvalidatePlot(false);
    }

    private void ClearSelectionBand()
    {
        RemoveSelectionBand(TopPlot, ref _topSelectionBand);
        RemoveSelectionBand(BottomPlot, ref _bottomSelectionBand);
    }

    /// <summary>
    /// Clears both selection kinds for the partner source: StationStack for RawStack, and RawStack
    /// for any other source.
    /// </summary>
    private bool ClearOtherSourceSelections(SourceType source)
    {
        bool changed = false;
        var other = source == SourceType.RawStack ? SourceType.StationStack : SourceType.RawStack;
        changed |= UpdateStationSelection(other, null);
        changed |= UpdatePointSelection(other, null);
        return changed;
    }

    /// <summary>
    /// Same source and moment means the same points, so selections can be mirrored between panes.
    /// </summary>
    private bool ArePanesShowingSameData() =>
        TopPlot.DisplaySource == BottomPlot.DisplaySource && TopPlot.Moment == BottomPlot.Moment;

    /// <summary>
    /// Default fill used until the theme resource has been read.
    /// </summary>
    private OxyColor _selectionBandFill = OxyColor.FromAColor(32, OxyColors.SteelBlue);
    private bool _selectionBandThemeResolved;

    private void EnsureSelectionBandTheme()
    {
        // The theme colour is read once. A theme variant change after that keeps the colour
        // already read.
        if (_selectionBandThemeResolved) return;
        // The application and the theme key are required. Either missing throws, and the exception
        // reaches the selection call that drew the band.
        var app = Avalonia.Application.Current
            ?? throw new InvalidOperationException("Application.Current is null; cannot resolve selection band theme resources.");
        _selectionBandFill = RequireThemeOxyColor(app, "Plot.Selection.BandFill");
        _selectionBandThemeResolved = true;
    }

    private static OxyColor RequireThemeOxyColor(Avalonia.Application app, string resourceKey)
    {
        // A plain Color resource is used as it is; a solid brush has its opacity folded into
        // alpha.
        if (app.TryGetResource(resourceKey, app.ActualThemeVariant, out var resource) &&
            resource is Avalonia.Media.Color color)
            return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        if (app.TryGetResource(resourceKey, app.ActualThemeVariant, out resource) &&
            resource is Avalonia.Media.ISolidColorBrush brush)
            return OxyColorFromBrush(brush);
        // Any other resource type, or a missing key, throws.
        throw new InvalidOperationException($"Required theme resource '{resourceKey}' not found or not a Color/Brush.");
    }

    private static OxyColor OxyColorFromBrush(Avalonia.Media.ISolidColorBrush brush)
    {
        var color = brush.Color;
        // Alpha is scaled by the brush opacity. Example: alpha 200 at opacity 0.5 gives 100. A
        // non-finite opacity counts as 1.
        double opacity = double.IsFinite(brush.Opacity) ? Math.Clamp(brush.Opacity, 0.0, 1.0) : 1.0;
        return OxyColor.FromArgb(
            (byte)Math.Clamp(Math.Round(color.A / 255.0 * opacity * 255.0), 0, 255),
            color.R,
            color.G,
            color.B);
    }

    /// <summary>
    /// One selected point flattened with its source. Record equality lets Distinct merge identical
    /// picks across sources.
    /// </summary>
    public readonly record struct PointSelection(
        long DataId,
        MomentType Moment,
        int GateNumber,
        DateTimeOffset Timestamp,
        SourceType Source);
    /// <summary>
    /// Stores or removes one source's point selection and reports whether anything changed. The
    /// combined lists and flags are rebuilt only on a change.
    /// </summary>
    private bool UpdatePointSelection(SourceType source, IEnumerable<PlotPointMetadata>? metadata)
    {
        bool changed = false;
        List<PlotPointMetadata>? list = null;

        // An empty sequence is treated like null, which removes the source's entry.
        if (metadata is not null)
        {
            list = metadata.ToList();
            if (list.Count == 0)
            {
                list = null;
            }
        }

        if (list is null)
        {
            if (_pointSelectionBySource.Remove(source)) changed = true;
        }
        else
        {
            // Comparison is order-sensitive, so the same points in another order count as a
            // change.
            if (!_pointSelectionBySource.TryGetValue(source, out var existing) || !existing.SequenceEqual(list))
            {
                _pointSelectionBySource[source] = list;
                changed = true;
            }
        }

        if (changed)
        {
            // The combined list concatenates the sources in dictionary order and keeps duplicates
            // between sources.
            _currentPointSelection = _pointSelectionBySource.Values.SelectMany(list => list).ToList();
            _selectionHasFilteredPoints = _currentPointSelection.Any(meta => meta.IsFiltered);
            _selectionHasUnfilteredPoints = _currentPointSelection.Any(meta => !meta.IsFiltered);
            _selectionHasManualDisables = _currentPointSelection.Any(meta => meta.FilterFlags.HasFlag(FilteringReason.ManualDisable));
            // The resolved selection is de-duplicated by value across all fields, source included.
            _currentResolvedPointSelection = _pointSelectionBySource
               .SelectMany(
                   static kvp => kvp.Value.Select(meta => new PointSelection(meta.DataId, meta.Moment, meta.GateNumber, meta.Timestamp, kvp.Key)))
               .Distinct()
               .ToList();
        }

        return changed;
    }

    /// <summary>
    /// Same rule as UpdatePointSelection, reduced to distinct DataIds in first-seen order.
    /// </summary>
    private bool UpdateStationSelection(SourceType source, IEnumerable<PlotPointMetadata>? metadata)
    {
        bool changed = false;
        List<long>? list = null;
        if (metadata is not null)
        {
            var distinct = metadata.Select(static m => m.DataId).Distinct().ToList();
            if (distinct.Count > 0)
            {
                list = distinct;
            }
        }

        if (list is null)
        {
            if (_stationSelectionBySource.Remove(source)) changed = true;
        }
        else
        {
            if (!_stationSelectionBySource.TryGetValue(source, out var existing) || !existing.SequenceEqual(list))
            {
                _stationSelectionBySource[source] = list;
                changed = true;
            }
        }

        if (changed)
        {
            // The union across sources drops ids present in more than one source.
            _currentStationSelection = _stationSelectionBySource.Values.SelectMany(ids => ids).Distinct().ToList();
        }

        return changed;
    }

    /// <summary>
    /// Rebuilds the station-index and coordinate lookups from station gates alone. Raw gates never
    /// contribute.
    /// </summary>
    private void BuildStationLookups()
    {
        // Both lookups are cleared first, so an empty gate list leaves them empty.
        _stationIndexToId.Clear();
        if (_stationCoordinates.Length != 0 || _stationCoordinateIds.Length != 0)
        {
            _stationCoordinates = [];
            _stationCoordinateIds = [];
        }

        if (_stationGates.Count == 0)
        {
            return;
        }

        var samples = new Dictionary<long, double>();
        foreach (var gate in _stationGates)
        {
            foreach (var dp in gate.DataPoints)
            {
                // The first database id seen for a station index wins; later points with that
                // index are ignored.
                if (dp.StationIndex is { } idx)
                {
                    _stationIndexToId.TryAdd(idx, dp.DatabaseId);
                }

                var x = dp.GetXAsDouble(XAxisMode.ProfileCoordinate);
                if (double.IsFinite(x))
                {
                    // Each database id keeps its first finite profile coordinate.
                    samples.TryAdd(dp.DatabaseId, x);
                }
            }
        }

        if (samples.Count == 0)
        {
            return;
        }

        // Sorted ascending so TryFindStationIdByCoordinate can binary-search. The id array stays
        // parallel to the coordinate array.
        var ordered = samples.OrderBy(kvp => kvp.Value).ToList();
        _stationCoordinates = [.. ordered.Select(kvp => kvp.Value)];
        _stationCoordinateIds = [.. ordered.Select(kvp => kvp.Key)];
    }

    /// <summary>
    /// Orders two values in place; equal values are left as they are.
    /// </summary>
    internal static void SortPair(ref double a, ref double b)
    {
        if (a > b)
        {
            (a, b) = (b, a);
        }
    }

    /// <summary>
    /// Clamps v to [lo, hi], assuming lo &lt;= hi.
    /// </summary>
    internal static double ClampToRange(double v, double lo, double hi)
    {
        return v < lo ? lo : (v > hi ? hi : v);
    }

    /// <summary>
    /// Finds the station whose profile coordinate is nearest and within StationCoordinateTolerance.
    /// Returns false when no lookup is built or the coordinate is not finite.
    /// </summary>
    private bool TryFindStationIdByCoordinate(double coordinate, out long stationId)
    {
        stationId = 0;
        if (_stationCoordinates.Length == 0 || !double.IsFinite(coordinate))
        {
            return false;
        }

        var coords = _stationCoordinates;
        // An exact match returns that station directly; equal coordinates can match any of the
        // duplicates.
        int idx = Array.BinarySearch(coords, coordinate);

        if (idx >= 0)
        {
            stationId = _stationCoordinateIds[idx];
            return true;
        }

        // The complement of a miss is the index of the first coordinate above the query; it and
        // the one before are the only candidates.
        int insert = ~idx;
        double bestDist = double.PositiveInfinity;
        int bestIndex = -1;

        if (insert < coords.Length)
        {
            double dist = Math.Abs(coords[insert] - coordinate);
            bestDist = dist;
            bestIndex = insert;
        }

        int before = insert - 1;
        if (before >= 0)
        {
            double dist = Math.Abs(coords[before] - coordinate);
            // Strict < so that on a tie the neighbour above wins. Example: coordinates [10, 20]
            // and a query of 15 choose 20.
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIndex = before;
            }
        }

        // Example: coordinates [0, 10, 20]. A query of 14 is 4 from 10, which is within 8, so it
        // matches. A query of 35 is 15 from 20, so it fails.
        if (bestIndex >= 0 && bestDist <= StationCoordinateTolerance)
        {
            stationId = _stationCoordinateIds[bestIndex];
            return true;
        }

        return false;
    }
}
