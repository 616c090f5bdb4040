/*
 * Hosts one model plot that shares its X axis and cursor with other plots: it turns station data
 * from ModelPlotDataViewModel and settings from ModelPlotDisplayViewModel into plot builds on an
 * owned ModelPlotViewModel, and it exchanges viewports through IAxisSyncGroup and cursor positions
 * through ICursorSyncGroup. Data, display, colour-scale and Y-limit changes all funnel into
 * RequestRebuild, which RebuildAsync runs with a fresh cancellation token that replaces the
 * previous rebuild's. BuildPlotModelAsync sets the axis world limits (project/section extent,
 * separately for Distance and GPS time) and the starting viewport; a posted UI step then either
 * broadcasts that view or adopts the group's current view. A mute flag, held while the host moves
 * its own axis, stops those moves from echoing back to the group as user gestures.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.ModelPlot.Domain.Entities;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot;
using TEMImage.Shared.UI.Plot.ModelPlot;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Shared.UI.Plot.ModelPlot.Enums;
using TEMImage.Shared.Utilities.SavePlot;
using TimeSpan = System.TimeSpan;

namespace TEMImage.Features.ModelPlot.Presentation.ViewModels;

public partial class ModelPlotDisplayHostViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The plot engine that this host owns and configures; the export path builds its own separate
    /// instance.
    /// </summary>
    public ModelPlotViewModel ModelPlotVm { get; internal set; }
    private readonly IEventSystem _events;
    private readonly IDispatcher _dispatcher;
    private readonly IOxyResourceResolver _oxyResourceResolver;
    private readonly IPlotStyler _plotStyler;
    private readonly IAxisSyncGroup _axisGroup;
    private IDisposable? _axisSubscription;
    private readonly ICursorSyncGroup _cursorGroup;
    private IDisposable? _cursorSubscription;
    private readonly ModelPlotDataViewModel _data;
    private readonly ModelPlotDisplayViewModel _display;
    private readonly ILogger<ModelPlotDisplayHostViewModel> _logger;
    /// <summary>
    /// Started at the beginning of each RebuildAsync call; it is logged only after a build that was
    /// not cancelled, with the style ("interpolated" or "bars") and the station count filling the
    /// message placeholders.
    /// </summary>
    private static readonly TimingMetric PlotBuildMetric = new(
        "ModelPlot",
        "plot_build",
        "Built the {PlotStyle} model plot for {StationCount} stations",
        LogLevel.Debug,
        TimeSpan.FromSeconds(2));

    /// <summary>
    /// Smallest X span the host will set on an axis, and the relative tolerance AlreadyShowing uses
    /// when it compares two views.
    /// </summary>
    private const double MinAxisSpan = 1e-6;
    /// <summary>
    /// Maps a station to its X value under the current mode and serves as the grouping key:
    /// stations that share an X value count as one model position.
    /// </summary>
    private double ToCurrentAxisX(StationPlotModel s) => ToAxisX(s, _xMode);

    /// <summary>
    /// Kept in a field so the same delegate can be detached and attached again on each rebuild and
    /// removed in Dispose.
    /// </summary>
    private System.EventHandler<AxisChangedEventArgs>? _xAxisChangedHandler;
    /// <summary>
    /// Set while the host itself moves the X axis (shared-view adoption, rebuilds, ZoomIn), so
    /// BroadcastXChange does not send those moves back to the group.
    /// </summary>
    private bool _muteAxisBroadcast;
    /// <summary>
    /// True once _pWorldMin/_pWorldMax hold a Distance world; while true, later Distance rebuilds
    /// reuse that world instead of deriving a new one from the stations.
    /// </summary>
    private bool _hasExternalWorldBounds;
    /// <summary>
    /// True when _lastMin/_lastMax hold the last viewport this host applied or broadcast; a
    /// Distance rebuild restores that window, clamped to the world.
    /// </summary>
    private bool _hasLastView;
    /// <summary>
    /// _lastMin/_lastMax are the held viewport; _pWorldMin/_pWorldMax are the Distance world
    /// limits; _pMinRange is the minimum zoom span, the world span divided by 500 but never below
    /// MinAxisSpan.
    /// </summary>
    private double _lastMin, _lastMax, _pWorldMin, _pWorldMax, _pMinRange;
    /// <summary>
    /// GPS-time world limits in OxyPlot's DateTimeAxis day values; both are 0 until stations or a
    /// shared view supply a positive span.
    /// </summary>
    private double _tWorldMin, _tWorldMax;
    /// <summary>
    /// Token source of the newest rebuild; RebuildAsync swaps it atomically and cancels the
    /// previous one, and SuppressRebuild cancels it.
    /// </summary>
    private CancellationTokenSource? _rebuildCts;
    /// <summary>
    /// Set by ResetView so the next rebuild pushes its own view to the group instead of adopting
    /// the group's view.
    /// </summary>
    private bool _broadcastAfterRebuild;
    /// <summary>
    /// Set by ArmFirstRenderGate; while set, RebuildAsync only shows the loading state and builds
    /// nothing.
    /// </summary>
    private bool _firstRenderGated;
    /// <summary>
    /// Counts gate arms so a release made for an older arm leaves a newer one in place.
    /// </summary>
    private int _firstRenderGateGeneration;
    /// <summary>
    /// Coalesces repaints from shared-view adoption into at most one per 100 ms window during a
    /// drag.
    /// </summary>
    private readonly PlotInvalidateThrottle _sharedViewRepaint = new(System.TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Identifies this host in the intents it sends and is passed when it subscribes to the axis
    /// and cursor groups.
    /// </summary>
    private readonly System.Guid _axisSourceId = System.Guid.NewGuid();
    private readonly System.Guid _cursorSourceId = System.Guid.NewGuid();

    /// <summary>
    /// Publishes the host's current X window and the world around it as an AxisViewIntent, then
    /// records it as the held viewport.
    /// </summary>
    private void BroadcastXChange(bool isGesture)
    {
        // Muted moves come from the host itself, and without plot data there is nothing to share.
        if (_muteAxisBroadcast || !HasPlotData) return;
        var min = ModelPlotVm.XAxis.ActualMinimum;
        var max = ModelPlotVm.XAxis.ActualMaximum;
        // The negated test also rejects NaN limits, which an axis that has not been laid out yet
        // can report.
        if (!(max > min)) return;

        // World bounds = the project/section extent the zoom can navigate. Reuse the
        // current target (anchor reuse + independence); otherwise the structural extent
        // the host just established — so the view is never declared without a world.
        double wMin, wMax;
        if (_axisGroup.GetCurrentView(_xMode) is { } current && current.LoadIdentity == LoadIdentity)
        {
            wMin = current.WorldMin;
            wMax = current.WorldMax;
        }
        else
        {
            // No shared view for this load, so the mode's own world is used: the time world in GPS
            // mode, the Distance world otherwise.
            wMin = _xMode == XSharedAxisMode.GpsTimeStamp ? _tWorldMin : _pWorldMin;
            wMax = _xMode == XSharedAxisMode.GpsTimeStamp ? _tWorldMax : _pWorldMax;
        }
        // If no valid world exists yet, the visible window is used as the world, e.g. view
        // 120..180 gives world 120..180.
        if (!(wMax > wMin)) { wMin = min; wMax = max; }

        _axisGroup.SetView(new AxisViewIntent(_axisSourceId, _xMode, min, max, wMin, wMax,
            LoadIdentity, IsGesture: isGesture));
        _hasLastView = true; _lastMin = min; _lastMax = max;
    }

    /// <summary>
    /// Handler for user pan and zoom on the X axis: it shares the new window, keeps the cursor
    /// overlay at its data position and schedules an overlap pass.
    /// </summary>
    private void OnAxisChangedWithDebounce(object? sender, AxisChangedEventArgs e)
    {
        // While rebuilds are suppressed, axis changes are not shared and overlays are not
        // refreshed.
        if (SuppressRebuild) return;
        BroadcastXChange(isGesture: true);
        ModelPlotVm.RefreshCursorOverlayScreenPosition();
        if (PlotModel != null)
            ModelPlotVm.ScheduleOverlapPass(sender, e);
    }

    /// <summary>
    /// Called through ModelPlotVm.OnPlotResized; a resize changes screen positions, so the overlap
    /// pass and cursor overlay are redone once a model exists.
    /// </summary>
    internal void OnPlotViewResized()
    {
        if (PlotModel != null)
        {
            ModelPlotVm.ScheduleOverlapPass(null, EventArgs.Empty);
            ModelPlotVm.RefreshCursorOverlayScreenPosition();
        }
    }

    /// <summary>
    /// Applies a view from the axis group: it sets padded absolute limits and zoom ranges from the
    /// view's world, stores that world for the mode and zooms to the view, all with broadcasting
    /// muted.
    /// </summary>
    private void ApplySharedView(SharedAxisView e)
    {
        // Views from the group are ignored while rebuilds are suppressed; the post-rebuild step
        // adopts the group's current view once suppression clears.
        if (SuppressRebuild) return;

        if (ModelPlotVm.XAxis == null) 
            return;

        // Views for another project or section, or for the other X mode, describe a different axis
        // domain and would misplace this plot.
        if (e.LoadIdentity != LoadIdentity) 
            return;

        if (e.Mode != _xMode) 
            return;

        // The negated comparisons also reject NaN limits, so an empty or broken view is never
        // applied.
        if (!(e.Max > e.Min) || !(e.WorldMax > e.WorldMin))
            return;

        // Nothing is done when the axis already shows the requested window and the stored world
        // matches, which keeps repeated intents from causing repaints.
        var currentWorldMin = e.Mode == XSharedAxisMode.GpsTimeStamp ? _tWorldMin : _pWorldMin;
        var currentWorldMax = e.Mode == XSharedAxisMode.GpsTimeStamp ? _tWorldMax : _pWorldMax;
        if (AlreadyShowing(ModelPlotVm.XAxis, e.Min, e.Max)
            && currentWorldMin.Equals(e.WorldMin)
            && currentWorldMax.Equals(e.WorldMax))
        {
            return;
        }
        
        // Zoom raises AxisChanged, and without this flag the adopted view would be rebroadcast as
        // a new gesture.
        _muteAxisBroadcast = true;
        
        try 
        { 
            // For world 0..1000: pad 100, absolute limits -100..1100, MinimumRange 2 (span / 500)
            // and MaximumRange 2000 (twice the span).
            var span0 = e.WorldMax - e.WorldMin;
            var pad = span0 * 0.1;
            ModelPlotVm.XAxis.AbsoluteMinimum = e.WorldMin - pad;
            ModelPlotVm.XAxis.AbsoluteMaximum = e.WorldMax + pad;
            ModelPlotVm.XAxis.MinimumRange = Math.Max(span0 / 500.0, MinAxisSpan);
            ModelPlotVm.XAxis.MaximumRange = Math.Max(span0 * 2, ModelPlotVm.XAxis.MinimumRange);
            if (e.Mode == XSharedAxisMode.GpsTimeStamp)
            {
                _tWorldMin = e.WorldMin;
                _tWorldMax = e.WorldMax;
            }
            else
            {
                _pWorldMin = e.WorldMin;
                _pWorldMax = e.WorldMax;
                // Only Distance marks its world as external; the next Distance rebuild then keeps
                // these limits instead of deriving its own from the stations.
                _hasExternalWorldBounds = true;
            }
            // Run before Zoom so the absolute limits are ordered and wide enough for MinimumRange.
            ValidateAxisRange(ModelPlotVm.XAxis);
            ModelPlotVm.XAxis.Zoom(e.Min, e.Max);

            // The zoom only restacks the axis; redraw the actual view. Throttled so a drag
            // coalesces onto frame boundaries.
            _sharedViewRepaint.Request(() => ModelPlotVm.XAxis?.PlotModel?.InvalidatePlot(updateData: false));

            // The adopted window becomes the held viewport, so a later rebuild restores it.
            _hasLastView = true; 
            _lastMin = e.Min; 
            _lastMax = e.Max;
        }
        finally 
        { 
            // Cleared in finally so an exception from the axis cannot leave broadcasting muted.
            _muteAxisBroadcast = false; 
        }
        
        // A time-mode view reapplies the time presentation, because that step clears ticks, labels
        // and the title and trims the bottom margin.
        if (e.Mode == XSharedAxisMode.GpsTimeStamp) 
            ApplyTimeAxisPresentation(isTime: true);
        
        ModelPlotVm.RefreshCursorOverlayScreenPosition();
    }

    /// <summary>
    /// Compares the axis window with min..max within a tolerance scaled to the requested span: for
    /// 0..1000 each end may differ by up to 0.001.
    /// </summary>
    private static bool AlreadyShowing(OxyPlot.Axes.Axis axis, double min, double max)
    {
        // The 1e-9 floor keeps the tolerance positive when the requested span is zero or negative.
        var span = Math.Max(1e-9, max - min);
        return Math.Abs(axis.ActualMinimum - min) <= MinAxisSpan * span
            && Math.Abs(axis.ActualMaximum - max) <= MinAxisSpan * span;
    }

    // Mode hub: switch only this host's arrangement, then rebuild it. No BroadcastXChange
    // here; the rebuild re-adopts the shared view for the new mode. A repeated event for
    // the same mode is a no-op.
    private void OnXAxisModeChanged(object? s, XAxisModeChangedEvent e)
    {
        // Clearing the world and held view makes the rebuild derive them again in the new axis
        // domain, since Distance and time values cannot be compared.
        if (_xMode == e.Mode) return;
        _xMode = e.Mode;
        _showTimeLabels = _xMode == XSharedAxisMode.GpsTimeStamp;
        _hasExternalWorldBounds = false;
        _hasLastView = false;
        RequestRebuild();
    }

    // Distance↔Time arrangement of the host's own axis: a DateTimeAxis shows time through
    // StringFormat, any other axis through a custom label formatter. Title, ticks and
    // labels are then cleared and the bottom margin is trimmed.
    private void ApplyTimeAxisPresentation(bool isTime)
    {
        // Without an axis there is nothing to style; a rebuild calls this again after building.
        if (ModelPlotVm.XAxis == null)
            return;

        _showTimeLabels = isTime;
        if (isTime)
        {
            ModelPlotVm.XAxis.Title = Resources.ModelPlot_GpsTimeAxis;
            ModelPlotVm.XAxis.MinimumPadding = PAD_FRAC;
            ModelPlotVm.XAxis.MaximumPadding = PAD_FRAC;
            // A DateTimeAxis formats time from its own values, so the custom formatter is removed;
            // any other axis holds the same day values and needs FormatGpsTimeLabel to show them
            // as time.
            if (ModelPlotVm.XAxis is DateTimeAxis dateAxis)
            {
                dateAxis.StringFormat = "HH:mm:ss";
                ModelPlotVm.XAxis.LabelFormatter = null;
            }
            else
            {
                ModelPlotVm.XAxis.LabelFormatter = FormatGpsTimeLabel;
            }
        }
        else
        {
            ModelPlotVm.XAxis.LabelFormatter = null;
        }
        ModelPlotVm.XAxis.Title = null;  // HORI axis controls own the axis title now
        ModelPlotVm.XAxis.TickStyle = TickStyle.None;
        ModelPlotVm.XAxis.MajorTickSize = 0.0;
        ModelPlotVm.XAxis.MinorTickSize = 0.0;
        // Labels are emptied for both modes; the formatter chosen above is not kept on the live
        // axis.
        ModelPlotVm.XAxis.LabelFormatter = _ => string.Empty;
        var xModel = ModelPlotVm.XAxis.PlotModel;
        if (xModel != null)
        {
            // The bottom margin is set to 0.7 of the model's default font size, since the axis
            // itself draws no labels.
            var m = xModel.PlotMargins;
            xModel.PlotMargins = new OxyThickness(m.Left, m.Top, m.Right, xModel.DefaultFontSize * 0.7);
        }
        ModelPlotVm.XAxis.PlotModel?.InvalidatePlot(updateData: false);
    }

    /// <summary>Axis metadata for plot export. For GPS-time export, x values are formatted
    /// as time from <paramref name="stations"/> when supplied; otherwise the live axis
    /// formatter (if any) is used.</summary>
    internal SavePlotXAxisOptions CreateSavePlotXAxisOptions(IReadOnlyList<StationPlotModel>? stations = null)
    {
        // The title follows the mode; a label formatter is set only in GPS mode, and stays null
        // when no stations are given and the axis is a DateTimeAxis.
        var isGps = _xMode == XSharedAxisMode.GpsTimeStamp;
        Func<double, string>? formatter = null;
        if (isGps)
        {
            if (stations != null)
            {
                formatter = CreateStationTimeFormatter(stations);
            }
            else if (ModelPlotVm.XAxis is not DateTimeAxis)
            {
                // No stations supplied — fall back to the live formatter.
                formatter = FormatGpsTimeLabel;
            }
        }

        // The formatter works on the axis values of the export model; station-based formatting
        // maps each value through ProfileCoordinate.
        return new SavePlotXAxisOptions(
            Title: isGps ? Resources.ModelPlot_GpsTimeAxis : Resources.DataPlot_DistanceAxis,
            LabelFormatter: formatter);
    }

    /// <summary>Formats Distance ticks as GPS time by interpolating each tick coordinate
    /// (same axis domain as plot points) across station sample times.</summary>
    private static Func<double, string> CreateStationTimeFormatter(
        IReadOnlyList<StationPlotModel> stations)
    {
        // One sample per distinct finite ProfileCoordinate with the average time of the stations
        // at that point, sorted by coordinate; samples whose time is not finite are dropped.
        var samples = stations
            .Where(station => double.IsFinite(station.ProfileCoordinate))
            .GroupBy(station => station.ProfileCoordinate)
            .Select(group => (
                coordinate: group.Key,
                time: group.Average(station => DateTimeAxis.ToDouble(station.Time))))
            .Where(sample => double.IsFinite(sample.time))
            .OrderBy(sample => sample.coordinate)
            .ToArray();

        // The sample array is captured once, so later station changes do not affect an existing
        // formatter.
        return value => FormatStationTime(value, samples);
    }

    /// <summary>
    /// Converts a coordinate to an HH:mm:ss time by linear interpolation between the sample times
    /// around it, using the first or last sample time outside the sampled range.
    /// </summary>
    private static string FormatStationTime(
        double profileCoordinate,
        IReadOnlyList<(double coordinate, double time)> samples)
    {
        // An empty sample list gives an empty label rather than a time.
        if (!double.IsFinite(profileCoordinate) || samples.Count == 0)
            return string.Empty;

        double gpsTime;
        var index = 0;
        // Linear scan to the first sample at or beyond the coordinate; the samples are sorted and
        // unique, so the neighbours are index-1 and index.
        while (index < samples.Count && samples[index].coordinate < profileCoordinate)
        {
            index++;
        }

        // Coordinates before the first sample take the first time, and those after the last sample
        // take the last time, with no extrapolation.
        if (index == 0)
        {
            gpsTime = samples[0].time;
        }
        else if (index == samples.Count)
        {
            gpsTime = samples[^1].time;
        }
        else
        {
            // Example: samples at 0 and 100 with times T and T+0.01 days; coordinate 50 gives
            // fraction 0.5 and time T+0.005 days.
            var lower = samples[index - 1];
            var upper = samples[index];
            // Samples were grouped by coordinate, so neighbouring coordinates differ and the
            // divisor cannot be zero.
            var fraction = (profileCoordinate - lower.coordinate) /
                           (upper.coordinate - lower.coordinate);
            gpsTime = lower.time + fraction * (upper.time - lower.time);
        }

        // The day value is turned back into a DateTime at one-second precision and formatted with
        // the invariant culture, so labels look the same under every locale.
        return DateTimeAxis.ToDateTime(
            gpsTime,
            TimeSpan.FromSeconds(1)).ToString("HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Live time label for axes that are not a DateTimeAxis; non-finite tick values give an empty
    /// label.
    /// </summary>
    private string FormatGpsTimeLabel(double value)
    {
        if (!double.IsFinite(value))
            return string.Empty;
        return DateTimeAxis.ToDateTime(value, TimeSpan.FromSeconds(1))
            .ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Makes min..max finite, ordered and positive in width: NaN or infinity gives 0..1e-6, 5..3
    /// becomes 3..5, and 4..4 becomes 4..4.000001.
    /// </summary>
    private static void NormalizeSpan(ref double min, ref double max)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max))
        {
            min = 0.0;
            max = MinAxisSpan;
            return;
        }

        if (max < min)
        {
            var tmp = max;
            max = min;
            min = tmp;
        }

        if (!(max - min > 0.0))
        {
            max = min + MinAxisSpan;
        }
    }

    // Invariant for a valid LinearAxis: MaximumRange >= MinimumRange > 0.
    // Minimum-zoom clamping uses MinimumRange; invalid values can collapse visible span.

    private static void ValidateAxisRange(LinearAxis axis)
    {
        var min = axis.AbsoluteMinimum;
        var max = axis.AbsoluteMaximum;
        // Works on copies; the normalised limits are written back to the axis at the end in every
        // case.
        NormalizeSpan(ref min, ref max);
        var span = max - min;

        var minimumRange = axis.MinimumRange;
        // A non-finite or non-positive MinimumRange is replaced by MinAxisSpan before anything
        // else compares against it.
        if (!double.IsFinite(minimumRange) || minimumRange <= 0.0)
        {
            minimumRange = MinAxisSpan;
            axis.MinimumRange = minimumRange;
        }

        // MaximumRange is raised to MinimumRange so the range pair stays ordered.
        if (axis.MaximumRange < minimumRange)
        {
            axis.MaximumRange = minimumRange;
        }

        if (minimumRange > span)
        {
            // The absolute limits are widened to centre plus or minus MinimumRange, so the
            // resulting span is twice MinimumRange.
            var center = 0.5 * (min + max);
            min = center - minimumRange;
            max = center + minimumRange;
        }

        axis.AbsoluteMinimum = min;
        axis.AbsoluteMaximum = max;
    }

    /// <summary>
    /// Identifies the current load by project and section; a null project id becomes the default
    /// value, and shared views are applied only when this value matches.
    /// </summary>
    private AxisLoadIdentity LoadIdentity =>
        new(_data.CurrentProjectId ?? default, _data.CurrentSection);

    // Seals the loaded layout until its post-load rebuild lands, so the canvas cannot draw
    // once against the manual layout; the caller marshals to the UI thread first.
    internal int ArmFirstRenderGate()
    {
        _firstRenderGated = true;
        return ++_firstRenderGateGeneration;
    }

    // Drops the lock only for the generation it was armed for. Teardown clears the flag
    // without a rebuild ever landing — a stale older rebuild must then stay locked rather
    // than reveal the canvas on its way out.
    internal bool ReleaseFirstRenderGate(int generation)
    {
        if (!_firstRenderGated || generation != _firstRenderGateGeneration)
        {
            return false;
        }

        _firstRenderGated = false;
        return true;
    }
    /// <summary>
    /// Passes through the engine's model; the constructor raises change notification for it when
    /// the engine replaces its model.
    /// </summary>
    public PlotModel? PlotModel => ModelPlotVm.PlotModel;

    /// <summary>
    /// The loading text depends on whether an interpolated display is being built.
    /// </summary>
    public string PlotLoadingMessage => _display.DisplayMode.HasFlag(ModelDisplayMode.Interpolated)
        ? Resources.ModelPlot_CalculatingInterpolation
        : Resources.ModelPlot_BuildingPlot;

    public string ModelTitle => YAxisMode == YAxisMode.Depth
        ? Resources.ModelPlot_DepthM
        : Resources.ModelPlot_ElevationM;

    /// <summary>
    /// The generated partial hooks below connect each property to the engine or to a rebuild.
    /// </summary>
    [ObservableProperty] private YAxisMode yAxisMode;
    [ObservableProperty] private bool isPlotLoading;
    [ObservableProperty] private bool hasPlotData;
    [ObservableProperty] private double? leftYAxisMin;
    [ObservableProperty] private double? leftYAxisMax;
    [ObservableProperty] private double? rightYAxisMin;
    [ObservableProperty] private double? rightYAxisMax;

    /// <summary>
    /// Left Y limits are cleared because limits chosen for depth do not fit elevation, or the other
    /// way round; the rebuild then applies the new vertical mode.
    /// </summary>
    partial void OnYAxisModeChanged(YAxisMode value)
    {
        LeftYAxisMin = null;
        LeftYAxisMax = null;
        OnPropertyChanged(nameof(ModelTitle));
        ModelPlotVm.ModelTitle = ModelTitle;
        _ = RequestRebuild();
    }

    partial void OnIsPlotLoadingChanged(bool value)
    {
        ModelPlotVm.IsPlotLoading = value;
        // The host never reports progress, so the engine's indicator is always set to
        // indeterminate.
        ModelPlotVm.IsPlotLoadingIndeterminate = true;
        ModelPlotVm.PlotLoadingMessage = PlotLoadingMessage;
    }

    partial void OnHasPlotDataChanged(bool value)
    {
        ModelPlotVm.HasPlotData = value;
    }

    /// <summary>
    /// Each manual Y limit change starts a rebuild, and BuildPlotModelAsync copies the limits into
    /// the engine.
    /// </summary>
    partial void OnLeftYAxisMinChanged(double? value)
    {
        _ = RequestRebuild();
    }

    partial void OnLeftYAxisMaxChanged(double? value)
    {
        _ = RequestRebuild();
    }

    partial void OnRightYAxisMinChanged(double? value)
    {
        _ = RequestRebuild();
    }

    partial void OnRightYAxisMaxChanged(double? value)
    {
        _ = RequestRebuild();
    }

    /// <summary>
    /// Padding fraction: 3% of the data span is added on each side of the X data extent, and the
    /// same value sets the axis padding in time mode.
    /// </summary>
    private const double PAD_FRAC = 0.03;
    /// <summary>
    /// Half-width around a single Distance position, so one station gets a 5 m window.
    /// </summary>
    private const double SingleModelHalfSpan = 2.5;       // meters
    private const double SingleModelTimeHalfSpanDays = 1.0 / 60.0 / 24.0 / 60.0 * 30.0; // 30 s in days
    /// <summary>
    /// At or above this many stations a rebuild shows the loading state even when it would
    /// otherwise stay hidden.
    /// </summary>
    private const int HeavyRebuildStationCount = 25;

    /// <summary>
    /// Undefined until the view reports a background colour; builds use Transparent while this
    /// colour is not visible.
    /// </summary>
    private OxyColor _plotBackgroundColor = OxyColors.Undefined;
    
    /// <summary>
    /// Creates the engine, connects its callbacks and property changes to this host, subscribes to
    /// data, display and colour-scale changes, and joins the axis and cursor groups and the X-mode
    /// event; Dispose removes those subscriptions.
    /// </summary>
    public ModelPlotDisplayHostViewModel(IColorScaleViewModel colorScale,
        IOxyResourceResolver oxyResourceResolver,
        IPlotStyler plotStyler,
        IDispatcher dispatcher,
        IEventSystem events,
        ModelPlotDataViewModel data,
        ModelPlotDisplayViewModel display,
        IAxisSyncGroup axisGroup,
        ICursorSyncGroup cursorGroup,
        ILogger<ModelPlotDisplayHostViewModel> logger)
    {
        _logger = logger;
        _oxyResourceResolver = oxyResourceResolver;
        _plotStyler = plotStyler;
        ModelPlotVm = new ModelPlotViewModel(colorScale, oxyResourceResolver, plotStyler, dispatcher, events: events);
        // The host is linked: it broadcasts view changes and decides bounds, rebuilds and
        // restacks itself (ApplySharedView/BroadcastXChange/RebuildAsync). The engine's own
        // autonomous range/selection/restack behaviour would fight the shared X axis.
        ModelPlotVm.SuppressAutonomousRebuild = true;
        _events = events;
        _dispatcher = dispatcher;
        _axisGroup = axisGroup;
        _cursorGroup = cursorGroup;
        _data = data;
        _display = display;

        // The engine reports cursor moves, resizes and background changes through these delegates,
        // which the host handles itself.
        ModelPlotVm.OnCursorPositionChanged = BroadcastCursorPosition;
        ModelPlotVm.OnPlotResized = OnPlotViewResized;
        ModelPlotVm.OnBackgroundColorChanged = SetPlotBackgroundFromView;
        ModelPlotVm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModelPlotVm.PlotModel))
                OnPropertyChanged(nameof(PlotModel));
        };
        // Colour-scale edits made on the engine are copied into the display settings, so later
        // builds, which copy display settings back into the scale, keep them.
        ModelPlotVm.ColorScale.PropertyChanged += OnColorScaleStateChanged;
        // Collection changes during a batch update are ignored; the end of the batch, seen through
        // IsBatchUpdating below, starts one rebuild.
        _data.Stations.CollectionChanged += (_, _) =>
        {
            if (!_data.IsBatchUpdating)
                _ = RequestRebuild();
        };
        _data.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModelPlotDataViewModel.IsBatchUpdating) && !_data.IsBatchUpdating)
                _ = RequestRebuild();
        };
        _display.RebuildRequested += () => RequestRebuild();

        // A DisplayMode change only updates the loading text here; line visibility changes need a
        // rebuild, and other display changes arrive through RebuildRequested.
        _display.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModelPlotDisplayViewModel.DisplayMode))
            {
                OnPropertyChanged(nameof(PlotLoadingMessage));
            }
            else if (e.PropertyName == nameof(ModelPlotDisplayViewModel.ShowDataFitLine) ||
                     e.PropertyName == nameof(ModelPlotDisplayViewModel.ShowDoiLine))
            {
                _ = RequestRebuild();
            }
        };
        
        // The subscriptions are kept so Dispose can end them.
        _axisSubscription = _axisGroup.Subscribe(_axisSourceId, ApplySharedView);
        _cursorSubscription = _cursorGroup.Subscribe(_cursorSourceId, OnCursorChanged);
        _events.Subscribe<XAxisModeChangedEvent>(this, OnXAxisModeChanged);
    }

    /// <summary>
    /// Converts the view's Avalonia colour to an OxyColor and repaints the plot area at once; a
    /// rebuild follows only when the colour changed.
    /// </summary>
    public void SetPlotBackgroundFromView(Avalonia.Media.Color color)
    {
        var plotBackgroundColor = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        var changed = plotBackgroundColor != _plotBackgroundColor;
        _plotBackgroundColor = plotBackgroundColor;
        var model = PlotModel;
        if (model != null)
        {
            model.PlotAreaBackground = _plotBackgroundColor;
            model.InvalidatePlot(updateData: false);
        }

        if (changed)
            _ = RequestRebuild();
    }

    public OxyColor GetPlotBackgroundColor() => _plotBackgroundColor;

    /// <summary>Mirrors colour-scale state (colormap, flip, range) into the display
    /// settings; a unit change rebuilds the plot.</summary>
    private void OnColorScaleStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var source = ModelPlotVm.ColorScale;
        switch (e.PropertyName)
        {
            case nameof(source.SelectedColorMap):
                // Each setting is copied only when it differs, which avoids a change notification
                // when the values already agree.
                if (_display.SelectedColorMap != source.SelectedColorMap)
                    _display.SelectedColorMap = source.SelectedColorMap;
                break;
            case nameof(source.IsColorMapFlipped):
                if (_display.IsColorMapFlipped != source.IsColorMapFlipped)
                    _display.IsColorMapFlipped = source.IsColorMapFlipped;
                break;
            case nameof(source.ColorScaleMin):
                if (_display.ColorScaleMin != source.ColorScaleMin)
                    _display.ColorScaleMin = source.ColorScaleMin;
                break;
            case nameof(source.ColorScaleMax):
                if (_display.ColorScaleMax != source.ColorScaleMax)
                    _display.ColorScaleMax = source.ColorScaleMax;
                break;
            // A unit change alters the displayed values, so the plot is built again.
            case nameof(source.DisplayUnit):
                _ = RequestRebuild();
                break;
        }
    }

    public void Dispose()
    {
        ModelPlotVm.ColorScale.PropertyChanged -= OnColorScaleStateChanged;
        _axisSubscription?.Dispose();
        _axisSubscription = null;
        _cursorSubscription?.Dispose();
        _cursorSubscription = null;
        _events.Unsubscribe<XAxisModeChangedEvent>(this);

        // The handler is removed only from the axis the engine holds now.
        if (_xAxisChangedHandler != null && ModelPlotVm.XAxis != null)
            ModelPlotVm.XAxis.AxisChanged -= _xAxisChangedHandler;
    }

    #region Cursor

    /// <summary>Current cursor X value in data space; null when no cursor is active.</summary>
    public double? CursorXPosition { get; private set; }

    /// <summary>
    /// Cursor updates from the group: an active state with a position shows the overlay, and
    /// anything else hides it.
    /// </summary>
    private void OnCursorChanged(SharedCursorState state)
    {
        if (state.IsActive && state.XPosition is { } x)
            ShowCursor(x);
        else
            HideCursor();
    }

    /// <summary>
    /// Sets the local cursor only; nothing is sent to the group.
    /// </summary>
    public void ShowCursor(double xPosition, double? viewportPosition01 = null)
    {
        CursorXPosition = xPosition;
        ModelPlotVm.ShowCursorOverlay(xPosition, viewportPosition01);
    }

    public void HideCursor()
    {
        CursorXPosition = null;
        ModelPlotVm.HideCursorOverlay();
    }

    /// <summary>
    /// Sends this plot's cursor to the group. A null position while the group holds an active
    /// relayed cursor with a position shows that cursor here instead of clearing it.
    /// </summary>
    public void BroadcastCursorPosition(double? xPosition, double? viewportPosition01 = null)
    {
        if (xPosition == null &&
            _cursorGroup.GetCurrentCursor() is { } current &&
            current.IsActive &&
            current.IsRelayed &&
            current.XPosition.HasValue)
        {
            ShowCursor(current.XPosition.Value);
            return;
        }

        CursorXPosition = xPosition;
        // The cursor's axis kind follows the X mode, so receivers can tell time values from
        // distances.
        var mode = _xMode == XSharedAxisMode.GpsTimeStamp ? CursorAxisMode.Time : CursorAxisMode.Distance;
        // The section comes from the last built context, so a cursor sent before the first build
        // carries no section.
        _cursorGroup.SetCursor(new CursorIntent(_cursorSourceId, xPosition, _lastContextKey?.Section, false, mode));
    }

    #endregion

    #region Export

    /// <summary>
    /// Builds a separate model for export with a temporary engine that shares the colour scale and
    /// copies the current display settings; the live plot is not changed.
    /// </summary>
    public async Task<PlotModel> BuildExportPlotModelAsync(
        IReadOnlyList<StationPlotModel> stations,
        bool useDepth,
        CancellationToken token = default)
    {
        // No event system is passed, so the export engine does not take part in app-wide events.
        var exportViewModel = new ModelPlotViewModel(
            ModelPlotVm.ColorScale,
            _oxyResourceResolver,
            _plotStyler,
            _dispatcher,
            events: null)
        {
            SuppressAutonomousRebuild = true,
            DisplayMode = ModelPlotVm.DisplayMode,
            VerticalMode = useDepth ? ModelVerticalMode.Depth : ModelVerticalMode.Elevation,
            BarWidth = ModelPlotVm.BarWidth,
            ShowDoiLine = ModelPlotVm.ShowDoiLine,
            ShowDataFitLine = ModelPlotVm.ShowDataFitLine,
            DoiBelowOpacity = ModelPlotVm.DoiBelowOpacity,
            LeftYAxisMin = useDepth == (this.YAxisMode == YAxisMode.Depth)
                ? ModelPlotVm.LeftYAxisMin
                : null,
            LeftYAxisMax = useDepth == (this.YAxisMode == YAxisMode.Depth)
                ? ModelPlotVm.LeftYAxisMax
                : null,
            RightYAxisMin = ModelPlotVm.RightYAxisMin,
            RightYAxisMax = ModelPlotVm.RightYAxisMax
        };

        // The temporary engine is disposed in finally; the returned model is used after that.
        try
        {
            var model = await exportViewModel.BuildPlotModelAsync(stations, useDepth, token: token);
            // Axis titles are set only on the export model; on the live plot the titles are
            // cleared.
            if (exportViewModel.YLeftAxis != null)
                exportViewModel.YLeftAxis.Title = useDepth
                    ? Resources.ModelPlot_DepthM
                    : Resources.ModelPlot_ElevationM;
            if (exportViewModel.ShowDataFitLine && exportViewModel.YRightAxis != null)
                exportViewModel.YRightAxis.Title = Resources.ModelPlot_DataFit;
            return model;
        }
        finally
        {
            exportViewModel.Dispose();
        }
    }

    #endregion

    #region View Operations

    /// <summary>
    /// Returns to the full extent: the world and held view are cleared so the rebuild derives them
    /// again, and the result is broadcast to the group instead of adopting the group's current
    /// view.
    /// </summary>
    public void ResetView()
    {
        _display.ClearSelection();
        _hasExternalWorldBounds = false;
        _hasLastView = false;
        _broadcastAfterRebuild = true;
        _ = RequestRebuild();
    }

    /// <summary>Clears the viewport before a reload while this plot stays mounted (line
    /// switch). Rebuilds directly rather than through RequestRebuild, so the rebuild runs
    /// even while rebuilds are suppressed.</summary>
    internal void ResetViewForLineSwitch()
    {
        _display.ClearSelection();
        _hasExternalWorldBounds = false;
        _hasLastView = false;
        // Line switch: the world and held view are cleared so they are derived again for the new
        // load.
        _ = RebuildAsync();
    }

    /// <summary>
    /// Zooms the local axis around its centre: factor 0.9 turns 0..100 into 5..95, then clamps to
    /// the world when the world is valid.
    /// </summary>
    public void ZoomIn(double factor = 0.90)
    {
        if (ModelPlotVm.XAxis == null)
            return;
        var min = ModelPlotVm.XAxis.ActualMinimum;
        var max = ModelPlotVm.XAxis.ActualMaximum;
        var c = 0.5 * (min + max);
        var half = 0.5 * (max - min) * factor;
        var newMin = c - half;
        var newMax = c + half;
        var worldMin = _xMode == XSharedAxisMode.GpsTimeStamp ? _tWorldMin : _pWorldMin;
        var worldMax = _xMode == XSharedAxisMode.GpsTimeStamp ? _tWorldMax : _pWorldMax;
        // The clamp applies only when the world is valid, so before any world is set the zoom is
        // not clamped.
        if (worldMax > worldMin)
        {
            newMin = Math.Max(worldMin, newMin);
            newMax = Math.Min(worldMax, newMax);
        }
        // Broadcasting is muted while the host zooms, so BroadcastXChange sends nothing for this
        // step.
        _muteAxisBroadcast = true;
        try
        {
            // ValidateAxisRange runs first so the absolute limits are ordered and wide enough for
            // MinimumRange before the zoom.
            ValidateAxisRange(ModelPlotVm.XAxis);
            ModelPlotVm.XAxis.Zoom(newMin, newMax);
            if (ModelPlotVm.XAxis.PlotModel == null) return;
            ModelPlotVm.XAxis.PlotModel.InvalidatePlot(updateData: false);
        }
        finally { _muteAxisBroadcast = false; }
    }

    #endregion

    #region Rebuild

    private bool _suppressRebuild;
    /// <summary>
    /// Setting it to true also cancels the running rebuild; RequestRebuild then does nothing until
    /// the flag is cleared again by a later rebuild's completion or cancellation.
    /// </summary>
    internal bool SuppressRebuild
    {
        get => _suppressRebuild;
        set
        {
            _suppressRebuild = value;
            if (value) Volatile.Read(ref _rebuildCts)?.Cancel();
        }
    }

    /// <summary>
    /// Entry point for every change-driven rebuild; while suppressed it returns a finished task
    /// without building anything.
    /// </summary>
    public Task RequestRebuild()
    {
        if (SuppressRebuild)
            return Task.CompletedTask;
        return RebuildAsync();
    }

    // Context (project, section) of the last built model — a change resets the world
    // bounds and the held viewport.
    private (int? Profile, PlotSection? Section)? _lastContextKey;

    /// <summary>
    /// Runs one rebuild: cancels the previous one, picks the initial X window, builds, hooks the
    /// axis, applies the time presentation, then posts a UI step that shares or adopts the view.
    /// </summary>
    public async Task RebuildAsync()
    {
        // While the first-render gate is armed, the loading state is shown, suppression is cleared
        // and the build is skipped.
        if (_firstRenderGated)
        {
            IsPlotLoading = true;
            _suppressRebuild = false;
            return;
        }

        // The swap is atomic, so only the newest rebuild's token stays live; the old one is
        // cancelled so its awaits stop early.
        var newCts = new CancellationTokenSource();
        var oldCts = Interlocked.Exchange(ref _rebuildCts, newCts);
        oldCts?.Cancel();
        oldCts?.Dispose();
        var token = newCts.Token;
        var buildTiming = PlotBuildMetric.Start();
        // The loading overlay is shown for interpolated displays, for 25 or more stations, and for
        // every rebuild without a pending broadcast, so only light reset rebuilds skip it.
        if (_display.DisplayMode.HasFlag(ModelDisplayMode.Interpolated) || _data.Stations.Count >= HeavyRebuildStationCount || !_broadcastAfterRebuild)
        {
            IsPlotLoading = true;
        }

        try
        {
            // The station list is copied so collection changes during the awaits do not affect
            // this build.
            var stationSnapshot = _data.Stations.ToList();
            if (token.IsCancellationRequested)
                return;

            // Distance mode with a section selected targets that section window;
            // otherwise, unless a broadcast follows, the group's current view for this
            // load is adopted as the initial window.
            if (_xMode == XSharedAxisMode.Profile && _data.CurrentSection is { } section &&
                section.To > section.From)
            {
                ModelPlotVm.SetInitialXWindowForNextBuild(section.From, section.To);
            }
            else if (!_broadcastAfterRebuild &&
                     _axisGroup.GetCurrentView(_xMode) is { } desiredView &&
                     desiredView.LoadIdentity == LoadIdentity)
            {
                ModelPlotVm.SetInitialXWindowForNextBuild(desiredView.Min, desiredView.Max);
            }

            // BuildPlotModelAsync sets the axis limits and viewport and records the world and held
            // view.
            await BuildPlotModelAsync(token, stationSnapshot);
            if (token.IsCancellationRequested)
                return;
            buildTiming.Log(
                this._logger,
                _display.DisplayMode.HasFlag(ModelDisplayMode.Interpolated) ? "interpolated" : "bars",
                stationSnapshot.Count);
            // HasPlotData follows the engine, and BroadcastXChange will not broadcast while it is
            // false.
            HasPlotData = ModelPlotVm.HasPlotData;
            if (ModelPlotVm.XAxis != null)
            {
                // The handler is detached before it is attached, so each rebuild leaves exactly
                // one subscription on the current axis.
                _xAxisChangedHandler ??= OnAxisChangedWithDebounce;
                ModelPlotVm.XAxis.AxisChanged -= _xAxisChangedHandler;
                ModelPlotVm.XAxis.AxisChanged += _xAxisChangedHandler;
            }

            var isTime = _xMode == XSharedAxisMode.GpsTimeStamp;
            _showTimeLabels = isTime;
            ApplyTimeAxisPresentation(isTime);

            // Posted to the dispatcher so overlay refresh and the sharing step run on the UI
            // thread; a newer rebuild cancels this step through the token check.
            _dispatcher.Post(() =>
            {
                if (token.IsCancellationRequested)
                    return;
                ModelPlotVm.RefreshCursorOverlayScreenPosition();
                ModelPlotVm.ScheduleOverlapPass(null, EventArgs.Empty);
                // Suppression is cleared only after a build has landed, which lets queued changes
                // rebuild again.
                _suppressRebuild = false;

                if (_broadcastAfterRebuild)
                {
                    _broadcastAfterRebuild = false;
                    BroadcastXChange(isGesture: true);
                }
                else if (_axisGroup.GetCurrentView(_xMode) is { } adopt && adopt.LoadIdentity == LoadIdentity)
                {
                    // Without a pending broadcast, the group's view for this load is applied, so
                    // the rebuilt plot rejoins the shared window.
                    ApplySharedView(adopt);
                }
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (TaskCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            // Only the newest rebuild may clear the loading state, so a cancelled older rebuild
            // finishing late cannot hide the indicator of the running one.
            if (ReferenceEquals(Volatile.Read(ref _rebuildCts), newCts))
            {
                IsPlotLoading = false;
                // A cancelled newest rebuild also clears suppression, so later changes are not
                // ignored.
                if (token.IsCancellationRequested)
                    _suppressRebuild = false;
            }
        }

        return;
    }

    /// <summary>Bootstraps the GPS-time world range from the currently loaded stations. Distance keeps its explicit project bounds.</summary>
    private void BootstrapTimeWorldFromStations(IReadOnlyList<StationPlotModel> stations)
    {
        // Sets the time world from the earliest and latest station times as OxyPlot day values;
        // with no stations, or a zero or non-finite span, the previous world stays.
        if (stations.Count == 0)
            return;

        var tStart = stations.Min(s => s.Time);
        var tEnd = stations.Max(s => s.Time);
        var tMinDt = DateTimeAxis.ToDouble(tStart);
        var tMaxDt = DateTimeAxis.ToDouble(tEnd);

        if (double.IsFinite(tMinDt) && double.IsFinite(tMaxDt) && tMaxDt > tMinDt)
        {
            _tWorldMin = tMinDt;
            _tWorldMax = tMaxDt;
        }
    }

    /// <summary>
    /// Configures the engine from the host and display settings, builds the plot for the given
    /// stations and sets X limits and viewport for the current mode; a cancelled build returns an
    /// empty or incomplete model.
    /// </summary>
    private async Task<PlotModel> BuildPlotModelAsync(CancellationToken token, List<StationPlotModel> stationsAll)
    {
        if (token.IsCancellationRequested)
            return new PlotModel();

        var projectBounds = _data.ProjectBounds;
        // When project or section changes, the world and held view are reset, so nothing from the
        // previous load's domain is kept.
        var contextKey = (_data.CurrentProjectId, _data.CurrentSection);

        if (_lastContextKey != contextKey)
        {
            _lastContextKey = contextKey;
            _hasExternalWorldBounds = false;
            _hasLastView = false;
            _tWorldMin = _tWorldMax = 0.0;
        }
        // Each engine property is written only when it differs, so unchanged settings raise no
        // notification on the engine.
        var vm = this.YAxisMode == YAxisMode.Depth ? ModelVerticalMode.Depth : ModelVerticalMode.Elevation;
        if (ModelPlotVm.VerticalMode != vm)
            ModelPlotVm.VerticalMode = vm;
        if (ModelPlotVm.ShowDoiLine != _display.ShowDoiLine)
            ModelPlotVm.ShowDoiLine = _display.ShowDoiLine;
        if (ModelPlotVm.ShowDataFitLine != _display.ShowDataFitLine)
            ModelPlotVm.ShowDataFitLine = _display.ShowDataFitLine;
        if (ModelPlotVm.DoiBelowOpacity != _display.DoiBelowOpacity)
            ModelPlotVm.DoiBelowOpacity = _display.DoiBelowOpacity;
        // Bars get a width only in Distance mode and only when the display width is positive; time
        // mode uses 0.
        var barWidth = _xMode != XSharedAxisMode.GpsTimeStamp && _display.BarWidth is { } bw && bw > 0.0 ? bw : 0.0;
        if (ModelPlotVm.BarWidth != barWidth)
            ModelPlotVm.BarWidth = barWidth;
        if (ModelPlotVm.ColorScale.SelectedColorMap != _display.SelectedColorMap)
            ModelPlotVm.ColorScale.SelectedColorMap = _display.SelectedColorMap;
        if (ModelPlotVm.ColorScale.IsColorMapFlipped != _display.IsColorMapFlipped)
            ModelPlotVm.ColorScale.IsColorMapFlipped = _display.IsColorMapFlipped;
        if (ModelPlotVm.ColorScale.ColorScaleMin != _display.ColorScaleMin)
            ModelPlotVm.ColorScale.ColorScaleMin = _display.ColorScaleMin;
        if (ModelPlotVm.ColorScale.ColorScaleMax != _display.ColorScaleMax)
            ModelPlotVm.ColorScale.ColorScaleMax = _display.ColorScaleMax;

        var isGpsTime = _xMode == XSharedAxisMode.GpsTimeStamp;

        // With no stations an empty model is built; in Distance mode with valid project bounds the
        // axis still spans the project, padded by 5 on each side.
        if (stationsAll.Count == 0)
        {
            ModelPlotVm.LeftYAxisMin = LeftYAxisMin;
            ModelPlotVm.LeftYAxisMax = LeftYAxisMax;
            ModelPlotVm.RightYAxisMin = RightYAxisMin;
            ModelPlotVm.RightYAxisMax = RightYAxisMax;
            var emptyModel = await ModelPlotVm.BuildPlotModelAsync([], null, token: token);
            emptyModel.PlotAreaBackground = _plotBackgroundColor.IsVisible() ? _plotBackgroundColor : OxyColors.Transparent;
            if (!isGpsTime && ModelPlotVm.XAxis != null)
            {
                if (projectBounds is { IsValid: true } bounds)
                {
                    var absMinE = bounds.ProfileMin - 5.0;
                    var absMaxE = bounds.ProfileMax + 5.0;
                    NormalizeSpan(ref absMinE, ref absMaxE);
                    var spanE = absMaxE - absMinE;

                    _pWorldMin = absMinE;
                    _pWorldMax = absMaxE;
                    _hasExternalWorldBounds = true;
                    _hasLastView = false;
                    // Example: project 0..1000 gives world -5..1005, MinimumRange 2.02 and
                    // MaximumRange 1010, and the view zooms to the whole world.
                    _pMinRange = Math.Max(spanE / 500.0, MinAxisSpan);

                    _muteAxisBroadcast = true;
                    try
                    {
                        ModelPlotVm.XAxis.AbsoluteMinimum = absMinE;
                        ModelPlotVm.XAxis.AbsoluteMaximum = absMaxE;
                        ModelPlotVm.XAxis.MinimumRange = _pMinRange;
                        ModelPlotVm.XAxis.MaximumRange = Math.Max(spanE, _pMinRange);
                        ValidateAxisRange(ModelPlotVm.XAxis);
                        ModelPlotVm.XAxis.Zoom(absMinE, absMaxE);
                    }
                    finally { _muteAxisBroadcast = false; }

                    // The left Y axis shows elevations padded by 5 only in elevation mode; depth
                    // mode leaves it as built.
                    if (this.YAxisMode == YAxisMode.Elevation && ModelPlotVm.YLeftAxis != null)
                    {
                        var eMin = bounds.ElevationMin - 5.0;
                        var eMax = bounds.ElevationMax + 5.0;
                        ModelPlotVm.YLeftAxis.Zoom(eMin, eMax);
                    }
                }
            }
            if (ModelPlotVm.YLeftAxis != null)
                _display.ApplyYAxisMode(emptyModel, ModelPlotVm.YLeftAxis, YAxisMode);
            return emptyModel;
        }



        // Distinct X positions in ascending order; allCur.Length is the number of model positions,
        // not the number of stations.
        var allGroups = stationsAll.GroupBy(ToCurrentAxisX).OrderBy(g => g.Key).ToArray();
        var allCur = allGroups.Select(g => g.Key).ToArray();
        if (token.IsCancellationRequested)
            return new PlotModel();
        if (allCur.Length == 0)
            return new PlotModel();

        // lastStationCoordinate holds the smallest X value and firstStationCoordinate the largest.
        var lastStationCoordinate = allCur.First();
        var firstStationCoordinate = allCur.Last();
        // Visible stations decide whether the interpolated view is allowed, and only they are sent
        // to the engine.
        var visibleStations = _display.GetVisibleStations(stationsAll);
        var visibleCount = visibleStations.GroupBy(ToCurrentAxisX).Count();
        _display.UpdateInterpolatedViewEligibility(visibleCount);
        // Stations are copied with ProfileCoordinate set to the current axis value, so in time
        // mode the engine places them by time.
        var filteredStations = visibleStations.Select(s => ToSharedStation(s, _xMode)).ToList();
        var isDepth = this.YAxisMode == YAxisMode.Depth;

        ModelPlotVm.DisplayMode = _display.DisplayMode;
        ModelPlotVm.LeftYAxisMin = LeftYAxisMin;
        ModelPlotVm.LeftYAxisMax = LeftYAxisMax;
        ModelPlotVm.RightYAxisMin = RightYAxisMin;
        ModelPlotVm.RightYAxisMax = RightYAxisMax;

        if (isGpsTime)
        {
            // The time world comes from all stations; the axis limits below come from the grouped
            // X positions.
            BootstrapTimeWorldFromStations(stationsAll);
            var isTimeSingleModel = allCur.Length == 1;
            // One time position gets a window of 30 s each side; otherwise the limits are the data
            // range padded by 3% each side, and the view starts at the unpadded data range.
            var timeSpan = Math.Max(1e-9, firstStationCoordinate - lastStationCoordinate);
            var dataAbsMinGps = isTimeSingleModel
                ? lastStationCoordinate - SingleModelTimeHalfSpanDays
                : lastStationCoordinate - timeSpan * PAD_FRAC;
            var dataAbsMaxGps = isTimeSingleModel
                ? firstStationCoordinate + SingleModelTimeHalfSpanDays
                : firstStationCoordinate + timeSpan * PAD_FRAC;
            var viewMinGps = isTimeSingleModel ? dataAbsMinGps : lastStationCoordinate;
            var viewMaxGps = isTimeSingleModel ? dataAbsMaxGps : firstStationCoordinate;

            // The engine builds before the axis limits are set, because the build provides the
            // axis that is then configured.
            var coloredModelGps = await ModelPlotVm.BuildPlotModelAsync(
                filteredStations,
                isDepth,
                token: token);
            coloredModelGps.PlotAreaBackground = _plotBackgroundColor.IsVisible() ? _plotBackgroundColor : OxyColors.Transparent;
            if (token.IsCancellationRequested)
                return coloredModelGps;

            _muteAxisBroadcast = true;
            try
            {
                if (ModelPlotVm.XAxis != null)
                {
                    ModelPlotVm.XAxis.AbsoluteMinimum = dataAbsMinGps;
                    ModelPlotVm.XAxis.AbsoluteMaximum = dataAbsMaxGps;
                    var spanGps = dataAbsMaxGps - dataAbsMinGps;
                    // MaximumRange equals the padded span, so zooming out stops at the padded data
                    // range.
                    ModelPlotVm.XAxis.MinimumRange = Math.Max(spanGps / 500.0, MinAxisSpan);
                    ModelPlotVm.XAxis.MaximumRange = spanGps;
                    ValidateAxisRange(ModelPlotVm.XAxis);
                    ModelPlotVm.XAxis.Zoom(viewMinGps, viewMaxGps);
                }

                // The starting time window becomes the held view.
                _hasLastView = true;
                _lastMin = viewMinGps;
                _lastMax = viewMaxGps;
            }
            finally { _muteAxisBroadcast = false; }

            if (token.IsCancellationRequested)
                return coloredModelGps;

            if (ModelPlotVm.YLeftAxis != null)
                _display.ApplyYAxisMode(coloredModelGps, ModelPlotVm.YLeftAxis, YAxisMode);

            return coloredModelGps;
        }

        // ---------------- Distance mode ----------------
        var isSingleModel = allCur.Length == 1;
        // The 1e-9 floor keeps the padding positive. Example: positions 100, 200 and 500 give span
        // 400, pad 12, data limits 88..512.
        var span = Math.Max(1e-9, firstStationCoordinate - lastStationCoordinate);
        // A single position gets 2.5 m each side: position 300 gives 297.5..302.5.
        var dataAbsMin = isSingleModel ? lastStationCoordinate - SingleModelHalfSpan : lastStationCoordinate - span * PAD_FRAC;
        var dataAbsMax = isSingleModel ? firstStationCoordinate + SingleModelHalfSpan : firstStationCoordinate + span * PAD_FRAC;

        // Initial viewport: the padded data extent, or the selected section window.
        var viewMin = dataAbsMin;
        var viewMax = dataAbsMax;
        // A valid section window replaces the data extent as the starting view.
        if (_data.CurrentSection is { } section &&
            section.To > section.From)
        {
            viewMin = section.From;
            viewMax = section.To;
        }

        var absMin = dataAbsMin;
        var absMax = dataAbsMax;
        // Valid project bounds, padded by 5, widen the world: data 88..512 inside project 0..1000
        // gives world -5..1005.
        if (projectBounds is { IsValid: true } b)
        {
            absMin = Math.Min(absMin, b.ProfileMin - 5.0);
            absMax = Math.Max(absMax, b.ProfileMax + 5.0);
        }
        // The world always contains the starting view, even when a section reaches past the data
        // and the project.
        absMin = Math.Min(absMin, viewMin);
        absMax = Math.Max(absMax, viewMax);

        if (_hasExternalWorldBounds)
        {
            var prevBoundsSpan = _pWorldMax - _pWorldMin;
            var newSpanPadded = absMax - absMin;
            // A world kept from earlier is dropped when the new extent is under half or over twice
            // its span: with an old span of 1000, a new span of 400 or 2500 starts over.
            if (newSpanPadded < prevBoundsSpan * 0.5 || newSpanPadded > prevBoundsSpan * 2.0)
            {
                _hasExternalWorldBounds = false;
                _hasLastView = false;
            }
        }

        var firstBounds = false;
        // A new world is stored and its starting view is used; a kept world replaces the freshly
        // computed limits.
        if (!_hasExternalWorldBounds)
        {
            _pWorldMin = absMin;
            _pWorldMax = absMax;
            _hasExternalWorldBounds = true;
            firstBounds = true;
        }
        else
        {
            absMin = _pWorldMin;
            absMax = _pWorldMax;
        }

        var spanAbs = absMax - absMin;
        _pMinRange = Math.Max(spanAbs / 500.0, MinAxisSpan);
        // This test only holds when the span is below MinAxisSpan; the world is then widened
        // around its centre to the minimum range.
        if (spanAbs < _pMinRange)
        {
            var center = 0.5 * (absMin + absMax);
            absMin = center - _pMinRange / 2.0;
            absMax = center + _pMinRange / 2.0;
            spanAbs = absMax - absMin;
        }

        if (token.IsCancellationRequested)
            return new PlotModel();

        // The viewport is the starting view for a new world, or else the held view clamped to the
        // world; with neither, the axis keeps the window it has.
        var hasDesiredViewport = false;
        var desiredViewMin = 0.0;
        var desiredViewMax = 0.0;
        if (firstBounds)
        {
            hasDesiredViewport = true;
            desiredViewMin = viewMin;
            desiredViewMax = viewMax;
            _hasLastView = true;
            _lastMin = viewMin;
            _lastMax = viewMax;
        }
        else if (_hasLastView && _lastMax > _lastMin)
        {
            // Example: held view 950..1100 in world -5..1005 becomes 950..1005; if the clamped
            // window is empty, the starting view is used instead.
            var clampedMin = Math.Max(absMin, _lastMin);
            var clampedMax = Math.Min(absMax, _lastMax);
            if (!(clampedMax > clampedMin))
            {
                clampedMin = viewMin;
                clampedMax = viewMax;
            }

            hasDesiredViewport = true;
            desiredViewMin = clampedMin;
            desiredViewMax = clampedMax;
            _lastMin = clampedMin;
            _lastMax = clampedMax;
        }

        if (token.IsCancellationRequested)
            return new PlotModel();

        var coloredModel = await ModelPlotVm.BuildPlotModelAsync(
            filteredStations,
            isDepth,
            token: token);

        coloredModel.PlotAreaBackground = _plotBackgroundColor.IsVisible() ? _plotBackgroundColor : OxyColors.Transparent;

        if (token.IsCancellationRequested)
        {
            return coloredModel;
        }
        // The host sets its own limits here, and the mute keeps the zoom from being broadcast.
        _muteAxisBroadcast = true;

        try
        {
            if (ModelPlotVm.XAxis != null)
            {
                // MaximumRange is the world span, so zooming out cannot go past the world.
                var spanAxis = Math.Max(1e-9, absMax - absMin);
                ModelPlotVm.XAxis.AbsoluteMinimum = absMin;
                ModelPlotVm.XAxis.AbsoluteMaximum = absMax;
                ModelPlotVm.XAxis.MinimumRange = _pMinRange;
                ModelPlotVm.XAxis.MaximumRange = spanAxis;

                // ValidateAxisRange runs only when a zoom follows; otherwise the limits are set as
                // computed.
                if (hasDesiredViewport)
                {
                    ValidateAxisRange(ModelPlotVm.XAxis);
                    ModelPlotVm.XAxis.Zoom(desiredViewMin, desiredViewMax);
                }
            }
        }
        finally { _muteAxisBroadcast = false; }

        return coloredModel;
    }


    #endregion

    public XSharedAxisMode XAxisMode => _xMode;

    /// <summary>
    /// The mode starts as Profile (Distance) and changes only through XAxisModeChangedEvent.
    /// </summary>
    private XSharedAxisMode _xMode = XSharedAxisMode.Profile;

    /// <summary>
    /// Set from the mode in ApplyTimeAxisPresentation, OnXAxisModeChanged and RebuildAsync.
    /// </summary>
    private bool _showTimeLabels;

    /// <summary>
    /// Gives a station's X value for a mode: its time as an OxyPlot day value in GPS mode, its
    /// ProfileCoordinate otherwise.
    /// </summary>
    public static double ToAxisX(StationPlotModel station, XSharedAxisMode xMode) =>
        xMode == XSharedAxisMode.GpsTimeStamp
            ? DateTimeAxis.ToDouble(station.Time)
            : station.ProfileCoordinate;

    /// <summary>
    /// Builds a new station with ProfileCoordinate replaced by the axis value for the mode and new
    /// ResistivityLayer copies of the layers, so the input stations are not modified.
    /// </summary>
    private static StationPlotModel ToSharedStation(StationPlotModel s, XSharedAxisMode xMode) =>
        new StationPlotModel
        {
            ModelId = s.ModelId,
            ProfileCoordinate = ToAxisX(s, xMode),
            XCoordinate = s.XCoordinate,
            YCoordinate = s.YCoordinate,
            ZCoordinate = s.ZCoordinate,
            LineNumber = s.LineNumber,
            DOI = s.DOI,
            DataFit = s.DataFit,
            Time = s.Time,
            Layers = s.Layers.Select(l => new ResistivityLayer(l.Resistivity, l.Thickness)).ToList()
        };
}
