/*
 * Builds and keeps an OxyPlot chart of layered station models along a profile, drawn as coloured
 * layer bars, an interpolated heatmap, or both, with optional DOI line and mask, data-fit curve,
 * cursor overlay and selection markers. There are two drawing paths. BuildPlotModel and
 * BuildPlotModelAsync create a fresh PlotModel with new axes, and the async path can run the
 * heatmap grid and bar geometry on a worker. RebuildModel redraws into the existing model whenever
 * a setting changes, unless SuppressAutonomousRebuild is set. The station list, axis references
 * and a lock-guarded list of bar cells are shared state. A debounced pass uses the bar cells after
 * pan or zoom to widen touching bar edges by one pixel. The cursor overlay and selection markers
 * are stored as logical positions and placed again whenever the plot or its Y axis updates.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using OxyColors = OxyPlot.OxyColors;
using TEMImage.Lang;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Shared.UI.Plot.ModelPlot.Enums;

namespace TEMImage.Shared.UI.Plot.ModelPlot;

public sealed partial class ModelPlotViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Bounds used by GetGPSPositions. A station is left out of the returned samples when the
    /// magnitude of its X coordinate exceeds 1e7 or that of its Y coordinate exceeds 2e7. A station
    /// with any non-finite coordinate is also left out.
    /// </summary>
    private const double MaxAbsUtmX = 1e7;
    private const double MaxAbsUtmY = 2e7;
    /// <summary>Quiet period after the last plot/axis update before the cell-overlap pass runs.</summary>
    private static readonly TimeSpan OverlapSettleDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Left and right plot margins are fixed at 57 and 29, so the plot area keeps the same
    /// horizontal offsets in every model this class creates. Top and bottom are NaN, which OxyPlot
    /// treats as automatically measured. InitPlotModel and the build path assign these same values.
    /// </summary>
    private static readonly OxyThickness ModelPlotMargins = new(57, double.NaN, 29, double.NaN);
    private static readonly OxyThickness ModelPlotPadding = new(8, 0, 8, 0);
    /// <summary>
    /// Absolute-tolerance comparison that BuildBarCells uses to decide whether two cell edges
    /// coincide. With the default 1e-9, edges at 5.0 and 5.0000000005 count as shared, while 5.0
    /// and 5.000001 do not.
    /// </summary>
    internal static bool ApproximatelyEqual(double a, double b, double tol = 1e-9) => Math.Abs(a - b) <= tol;

    /// <summary>
    /// Width in screen pixels by which ApplyPixelOverlap pushes each bar edge that touches a
    /// neighbour. It is converted to axis units on every pass: at 0.2 m per pixel the edge moves by
    /// 0.2 m.
    /// </summary>
    private const double OverlapPixels = 1d;
    /// <summary>
    /// Fill alpha for bars only when the display mode is exactly Both, so the heatmap under them
    /// shows through; 153 of 255 is 60% opacity.
    /// </summary>
    private const byte BothViewBarAlpha = 153;
    /// <summary>
    /// Axis keys bind annotations to axes. Bar rectangles, the DOI line and mask and the selection
    /// markers use the model X and Y keys. The data-fit curve uses the right-hand data-fit key.
    /// </summary>
    private const string ModelXAxisKey = "ModelXAxis";
    private const string ModelYAxisKey = "ModelYAxis";
    private const string DatafitYAxisKey = "DatafitYAxis";
    /// <summary>
    /// Half-width of the X window when every station sits at one profile position. For example, a
    /// single position at 200 gives a window of 197.5 to 202.5 instead of a zero-width range.
    /// </summary>
    private const double SingleModelHalfSpan = 2.5;
    private const double ElevationMajorTickInterval = 20d;
    private const double ElevationMinorTickInterval = 5d;
    /// <summary>
    /// RefreshSelectionMarker uses this tag to find and remove its own earlier annotations before
    /// adding new ones. No other annotation created here carries it.
    /// </summary>
    private const string SelectionMarkerTag = "SelectionMarker";
    private const string SelectionMarkerSizeKey = "Plot.ModelSelection.MarkerSize";

    private IColorScaleViewModel _colorScale;
    private readonly IOxyResourceResolver _oxyResourceResolver;
    private readonly IPlotStyler _plotStyler;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Outbound notifications to the owning view or service. Each Raise, Notify or Broadcast method
    /// invokes its delegate only when one is set, so with no subscriber the call does nothing.
    /// </summary>
    public Action<double?, double?>? OnCursorPositionChanged;
    public Action? OnPlotResized;
    public Action<Color>? OnBackgroundColorChanged;
    public Action<double?, bool>? OnModelLeftClicked;
    public Action<double?>? OnModelRightClicked;

    /// <summary>
    /// Serves as the title of the model made by InitPlotModel only; the build path creates models
    /// with a null title.
    /// </summary>
    [ObservableProperty] private string _plotTitle;
    /// <summary>True once a build has produced a plot for a non-empty station list.</summary>
    [ObservableProperty] private bool _hasPlotData;
    /// <summary>
    /// Starts as an empty model, which InitPlotModel replaces during construction through the
    /// PlotModel setter.
    /// </summary>
    private OxyPlot.PlotModel _plotModel = new();

    [ObservableProperty] private bool _isPlotLoading;
    [ObservableProperty] private string _plotLoadingMessage = string.Empty;
    [ObservableProperty] private bool _isPlotLoadingIndeterminate = true;
    [ObservableProperty] private double _plotLoadingProgress;

    [ObservableProperty] private string _modelTitle = GetModelTitle(ModelVerticalMode.Elevation);

    /// <summary>
    /// Setting in the range 0 to 1, passed through EffectiveDoiVisibility. It controls both the bar
    /// fade below the DOI and the alpha of the DOI mask.
    /// </summary>
    [ObservableProperty] private double _doiBelowOpacity = 0.5;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasLineLegends))] private bool _showDoiLine;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasLineLegends))] private bool _showDataFitLine;
    [ObservableProperty] private bool _showColorBar;
    [ObservableProperty] private double _barWidth;
    /// <summary>Which visual channels the layer model is drawn with (bars, interpolated surface, both, or off). Drives which annotations/series the build adds and the combined <see cref="IsBar1DVisible"/>/<see cref="IsInterpolatedVisible"/> checkbox pair. The Depth/Elevation toggle, DOI line/mask and data-fit overlay are independent settings.</summary>
    [ObservableProperty] private ModelDisplayMode _displayMode = ModelDisplayMode.Bar1D;
    [ObservableProperty] private ModelVerticalMode _verticalMode = ModelVerticalMode.Elevation;

    /// <summary>
    /// The public setter swaps the model and raises the change at once. The build path calls
    /// SetPlotModelCore instead and raises the PlotModel change only after the series are in place.
    /// Assigning the same instance returns early, so the cursor hook is not attached twice.
    /// </summary>
    public OxyPlot.PlotModel PlotModel
    {
        get => _plotModel;
        set
        {
            if (ReferenceEquals(_plotModel, value)) return;
            SetPlotModelCore(value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The only place after initialisation where _plotModel changes. Routing every swap through
    /// here moves the cursor Updated subscription from the previous model to the new one.
    /// </summary>
    private void SetPlotModelCore(OxyPlot.PlotModel value)
    {
        var previous = _plotModel;
        _plotModel = value;
        OnPlotModelChanged(previous, value);
    }

    /// <summary>Two independent checkboxes can be on at once (combining them is <see cref="ModelDisplayMode.Both"/>), so each box toggles its own flag bit; turning both off yields <see cref="ModelDisplayMode.None"/>, which hides the model surface, bars and DOI mask while the background/axes/selection markers stay.</summary>
    public bool IsBar1DVisible
    {
        // Tests the bit rather than equality, so the box reads checked in Both as well as in
        // Bar1D. The setter sets or clears only the Bar1D bit and leaves any other bit as it was.
        // The DisplayMode assignment triggers OnDisplayModeChanged, which notifies both checkbox
        // properties and may redraw.
        get => DisplayMode.HasFlag(ModelDisplayMode.Bar1D);
        set
        {
            if (value) DisplayMode |= ModelDisplayMode.Bar1D;
            else DisplayMode &= ~ModelDisplayMode.Bar1D;
            OnPropertyChanged();
        }
    }

    public bool IsInterpolatedVisible
    {
        get => DisplayMode.HasFlag(ModelDisplayMode.Interpolated);
        set
        {
            if (value) DisplayMode |= ModelDisplayMode.Interpolated;
            else DisplayMode &= ~ModelDisplayMode.Interpolated;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Two-state view of VerticalMode for a toggle: true maps to Elevation and false to Depth. The
    /// IsElevation change notification comes from OnVerticalModeChanged.
    /// </summary>
    public bool IsElevation
    {
        get => VerticalMode == ModelVerticalMode.Elevation;
        set => VerticalMode = value ? ModelVerticalMode.Elevation : ModelVerticalMode.Depth;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old colour scale to the new one, so only the
    /// current scale can trigger redraws. Assigning the same instance returns before any change,
    /// which keeps a single subscription.
    /// </summary>
    public IColorScaleViewModel ColorScale
    {
        get => _colorScale;
        set
        {
            if (ReferenceEquals(_colorScale, value)) return;
            if (_colorScale is not null) _colorScale.PropertyChanged -= OnColorScaleChanges;
            SetProperty(ref _colorScale, value);
            if (_colorScale is not null) _colorScale.PropertyChanged += OnColorScaleChanges;
        }
    }

    /// <summary>
    /// Radio-button style. The three IsDisplayMode setters act only on true, because a radio group
    /// also writes false to the button it deselects, and that write must not change the mode. The
    /// getters compare for equality, so at most one of them reads true.
    /// </summary>
    public bool IsDisplayMode1D
    {
        get => DisplayMode == ModelDisplayMode.Bar1D;
        set { if (value) DisplayMode = ModelDisplayMode.Bar1D; }
    }

    public bool IsDisplayModeInterpolated
    {
        get => DisplayMode == ModelDisplayMode.Interpolated;
        set { if (value) DisplayMode = ModelDisplayMode.Interpolated; }
    }

    public bool IsDisplayModeBoth
    {
        get => DisplayMode == ModelDisplayMode.Both;
        set { if (value) DisplayMode = ModelDisplayMode.Both; }
    }

    /// <summary>
    /// Change notification for this computed value comes from the NotifyPropertyChangedFor
    /// attributes on ShowDoiLine and ShowDataFitLine.
    /// </summary>
    public bool HasLineLegends => ShowDoiLine || ShowDataFitLine;

    /// <summary>
    /// Current station list, replaced as a whole by SetModelData, ClearPlot and the build path. The
    /// drawing, selection and viewport code reads it. _heatmapModels is derived from it by
    /// RebuildHeatmapModels and is refreshed on each replacement except ClearPlot, which empties
    /// both directly.
    /// </summary>
    private IReadOnlyList<StationPlotModel> _stationPlotModels = new List<StationPlotModel>();
    private IReadOnlyList<HeatmapModelPoint> _heatmapModels = new List<HeatmapModelPoint>();

    // In-place cell rects recorded during the last build, used by the overlap hook.
    private readonly object _layerCellsLock = new();
    /// <summary>
    /// Always replaced as a whole list under _layerCellsLock, never mutated in place.
    /// ApplyPixelOverlap can therefore take the reference under the lock and iterate it afterwards
    /// without holding the lock.
    /// </summary>
    private List<LayerCell> _layerCells = new();
    /// <summary>
    /// Units-per-pixel values of the last applied overlap pass. NaN makes the next pass apply
    /// regardless of the 5% threshold, which is why these are reset whenever the cells or hooks
    /// change.
    /// </summary>
    private double _lastAppliedXUnitsPerPixel = double.NaN;
    private double _lastAppliedYUnitsPerPixel = double.NaN;

    private Avalonia.Threading.DispatcherTimer? _overlapSettleTimer;
    private EventHandler<AxisChangedEventArgs>? _xAxisChangedHandler;
    private EventHandler<AxisChangedEventArgs>? _yAxisChangedHandler;
    private EventHandler? _plotUpdatedHandler;
    private OxyPlot.PlotModel? _attachedPlotModel;
    /// <summary>
    /// Incremented by every ScheduleOverlapPass. A pending TryApplyOverlap carries the value it
    /// started with and stops once a newer request has changed it.
    /// </summary>
    private int _overlapTicket;
    /// <summary>
    /// True while ApplyPixelOverlap writes rectangle bounds, so that a pass started by those writes
    /// returns without doing anything.
    /// </summary>
    private bool _applyingOverlap;

    /// <summary>
    /// X window staged by SetInitialXWindowForNextBuild. The next build that has stations consumes
    /// and clears it; a build with no stations discards it.
    /// </summary>
    private (double Min, double Max)? _pendingInitialXWindow;

    // Selection-marker state: an axis X for a single clicked position, or a set of selected model ids.
    private double? _selectionMarkerX;
    /// <summary>
    /// Model ids for multi-selection markers. This set and _selectionMarkerX are exclusive:
    /// ShowSelectionMarkerAt and ShowSelectionMarkersForModels each clear the other state before
    /// setting their own.
    /// </summary>
    private readonly HashSet<long> _selectionMarkerModelIds = new();
    /// <summary>
    /// Y axis that currently carries _markerAxisChangedHandler, kept so the handler can be removed
    /// when a build moves the marker hook to a new axis.
    /// </summary>
    private Axis? _markerAxis;
    private EventHandler<AxisChangedEventArgs>? _markerAxisChangedHandler;

    /// <summary>
    /// The colour scale is subscribed directly because the field is assigned without going through
    /// the ColorScale setter. _barWidth is written through the field, so OnBarWidthChanged does not
    /// fire during construction. Its value of 50 selects fixed-width cells. InitPlotModel runs
    /// last, so a styled model with axes and overlap hooks exists before any build.
    /// </summary>
    public ModelPlotViewModel(
        IColorScaleViewModel colorScale,
        IOxyResourceResolver oxyResourceResolver,
        IPlotStyler plotStyler,
        IDispatcher dispatcher,
        IEventSystem? events = null)
    {
        (_colorScale, _oxyResourceResolver, _plotStyler, _dispatcher)
            = (colorScale, oxyResourceResolver, plotStyler, dispatcher);
        _colorScale.PropertyChanged += OnColorScaleChanges;
        _barWidth = 50;
        InitPlotModel();
    }

    /// <summary>Reads the current station list as <see cref="GpsSample"/> — the page's input to macro UTM projection — sorted by profile coordinate.</summary>
    public GpsSample[] GetGPSPositions() => _stationPlotModels.Count == 0
        ? Array.Empty<GpsSample>()
        : _stationPlotModels
            .Where(m => double.IsFinite(m.ProfileCoordinate)
                        && double.IsFinite(m.XCoordinate) && double.IsFinite(m.YCoordinate)
                        && Math.Abs(m.XCoordinate) <= MaxAbsUtmX
                        && Math.Abs(m.YCoordinate) <= MaxAbsUtmY)
            .Select(m => new GpsSample(m.ProfileCoordinate, m.XCoordinate, m.YCoordinate))
            .OrderBy(p => p.ProfileCoordinate)
            .ToArray();

    /// <summary>When true, each setter that would otherwise trigger a local rebuild
    /// skips <see cref="RebuildModel"/> so the owning service can replace surface and
    /// bars in one pass via <see cref="BuildPlotModelAsync"/>.</summary>
    public bool SuppressAutonomousRebuild { get; set; }

    /// <summary>
    /// Funnel for every settings-driven redraw. With SuppressAutonomousRebuild set nothing happens
    /// here, and new settings take effect only when the owner calls a build method.
    /// </summary>
    private void MaybeRebuild() { if (!SuppressAutonomousRebuild) RebuildModel(); }

    /// <summary>
    /// Only properties that change bar colours or heatmap values trigger a redraw. Any other
    /// colour-scale property change is ignored here.
    /// </summary>
    private void OnColorScaleChanges(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IColorScaleViewModel.SelectedColorMap)
            or nameof(IColorScaleViewModel.IsColorMapFlipped)
            or nameof(IColorScaleViewModel.ColorScaleMin)
            or nameof(IColorScaleViewModel.ColorScaleMax)
            or nameof(IColorScaleViewModel.DisplayUnit))
            MaybeRebuild();
    }

    /// <summary>
    /// Removes the handler added to the colour scale and the cursor hook on the current plot model,
    /// and drops all CursorOverlayInvalidated subscribers.
    /// </summary>
    public void Dispose()
    {
        if (_colorScale != null)
            _colorScale.PropertyChanged -= OnColorScaleChanges;
        if (PlotModel is not null) PlotModel.Updated -= OnPlotModelUpdatedForCursor;
        CursorOverlayInvalidated = null;
    }

    /// <summary>
    /// Cross-view cursor broadcast: shows (or, for <c>null</c>, hides) this view's
    /// cursor overlay at the given logical X and notifies subscribers with the same
    /// position and the normalized (0-1) horizontal position in the plot area.
    /// </summary>
    public void BroadcastCursorPosition(double? xPosition, double? viewportPosition01 = null)
    {
        // A null X hides this view's overlay. The viewport fraction is stored with the overlay and
        // forwarded unchanged to OnCursorPositionChanged.
        if (xPosition.HasValue) ShowCursorOverlay(xPosition.Value, viewportPosition01);
        else HideCursorOverlay();
        OnCursorPositionChanged?.Invoke(xPosition, viewportPosition01);
    }

    public void NotifyPlotResized() => OnPlotResized?.Invoke();

    /// <summary>Forwards the plot-area background color measured by the view to subscribers.</summary>
    public void SetPlotBackgroundFromView(Color color) => OnBackgroundColorChanged?.Invoke(color);
    public void RaiseModelLeftClicked(double? sectionX, bool controlPressed = false) => OnModelLeftClicked?.Invoke(sectionX, controlPressed);
    public void RaiseModelRightClicked(double? sectionX) => OnModelRightClicked?.Invoke(sectionX);
    /// <summary>
    /// Axis title text for the vertical mode, taken from localized resources. It seeds ModelTitle
    /// and is refreshed by OnVerticalModeChanged.
    /// </summary>
    private static string GetModelTitle(ModelVerticalMode mode) => mode == ModelVerticalMode.Elevation
        ? Resources.ModelPlot_ElevationM
        : Resources.ModelPlot_DepthM;

    /// <summary>
    /// Replaced by InitPlotModel and by every build. The overlap, marker, viewport and rebuild code
    /// reads these properties, so after a build they refer to the new model's axes.
    /// </summary>
    public LinearAxis? XAxis { get; internal set; }
    public LinearAxis? YLeftAxis { get; internal set; }
    public LinearAxis? YRightAxis { get; internal set; }
    public LinearColorAxis? ColorAxis { get; internal set; }
    /// <summary>
    /// Absolute X range of the last build or rebuild: the padded station extent, widened during a
    /// build to include a staged initial window. ResetViewport zooms back to this range, and
    /// AddDoiMask sizes its side extensions from it.
    /// </summary>
    public double XAbsMin { get; internal set; }
    public double XAbsMax { get; internal set; }

    /// <summary>
    /// Pinned limits for the left axis; null leaves that end to the computed range. Only a value
    /// that differs triggers MaybeRebuild. ApplyCustomYAxisLimits and ResetViewport apply these
    /// limits.
    /// </summary>
    public double? LeftYAxisMin
    {
        get => _leftYAxisMin;
        set { if (_leftYAxisMin != value) { _leftYAxisMin = value; MaybeRebuild(); } }
    }

    public double? LeftYAxisMax
    {
        get => _leftYAxisMax;
        set { if (_leftYAxisMax != value) { _leftYAxisMax = value; MaybeRebuild(); } }
    }

    /// <summary>
    /// Pinned limits for the data-fit axis. A null minimum falls back to 0 and a null maximum to 6
    /// wherever the limits are applied.
    /// </summary>
    public double? RightYAxisMin
    {
        get => _rightYAxisMin;
        set { if (_rightYAxisMin != value) { _rightYAxisMin = value; MaybeRebuild(); } }
    }

    public double? RightYAxisMax
    {
        get => _rightYAxisMax;
        set { if (_rightYAxisMax != value) { _rightYAxisMax = value; MaybeRebuild(); } }
    }

    private double? _leftYAxisMin;
    private double? _leftYAxisMax;
    private double? _rightYAxisMin;
    private double? _rightYAxisMax;

    // Cursor overlay state. _cursorXData is the logical X value the cursor was last
    // located at; the overlay's screen position is recomputed from this on demand
    // (viewport change, plot model replacement). A view subscribes to
    // CursorOverlayInvalidated and repositions itself from CursorXPosition.

    [ObservableProperty] private bool _isCursorEnabled;

    /// <summary>
    /// The stored X from which the overlay position is recomputed after any viewport change.
    /// _cursorViewport01 is the last fraction passed in, exposed as CursorViewportPosition01.
    /// </summary>
    private double? _cursorXData;
    private double? _cursorViewport01;
    /// <summary>
    /// A 0 or 1 flag, changed only through Interlocked, so at most one deferred overlay
    /// notification is queued at a time.
    /// </summary>
    private int _cursorRefreshQueued;

    /// <summary>
    /// Raised when the overlay should reposition. A subscriber reads CursorXPosition and
    /// CursorViewportPosition01 to place itself.
    /// </summary>
    internal event Action? CursorOverlayInvalidated;

    /// <summary>Logical X (profile coordinate) of the cursor when one is active; null when hidden.</summary>
    public double? CursorXPosition => _cursorXData;
    internal double? CursorViewportPosition01 => _cursorViewport01;

    public void ShowCursorOverlay(double xData, double? viewport01 = null)
    {
        // The 1e-12 tolerance avoids a CursorXPosition notification for repeated calls at the same
        // X. The overlay is still refreshed on every call, because the viewport fraction may have
        // changed.
        bool xChanged = !_cursorXData.HasValue || Math.Abs(_cursorXData.Value - xData) > 1e-12;
        _cursorXData = xData;
        _cursorViewport01 = viewport01;
        if (xChanged) OnPropertyChanged(nameof(CursorXPosition));
        RefreshCursorOverlayScreenPosition();
    }

    public void HideCursorOverlay()
    {
        // CursorXPosition is raised only if a cursor was shown. The refresh then lets the view
        // hide its overlay.
        bool hadValue = _cursorXData.HasValue;
        _cursorXData = null;
        _cursorViewport01 = null;
        if (hadValue) OnPropertyChanged(nameof(CursorXPosition));
        RefreshCursorOverlayScreenPosition();
    }

    public void RefreshCursorOverlayScreenPosition()
    {
        // Repositioning the cursor visual never mutates the plot model. On the UI thread
        // outside a render pass the overlay is notified directly; otherwise a single
        // deferred notification is queued.
        if (_dispatcher.CheckAccess() && !PlotRenderPass.IsActive)
        {
            CursorOverlayInvalidated?.Invoke();
            return;
        }
        // CompareExchange sets the flag only if it was 0. A second request before the post runs
        // sees 1 and returns, so a burst from a render pass or worker thread yields one
        // notification. The posted action clears the flag before invoking, so a request that
        // arrives during the invoke queues another.
        if (System.Threading.Interlocked.CompareExchange(ref _cursorRefreshQueued, 1, 0) != 0) return;
        _dispatcher.Post(() =>
        {
            System.Threading.Interlocked.Exchange(ref _cursorRefreshQueued, 0);
            CursorOverlayInvalidated?.Invoke();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Keeps exactly one cursor Updated subscription, and keeps it on the current model.
    /// </summary>
    private void OnPlotModelChanged(PlotModel? oldValue, PlotModel? newValue)
    {
        if (oldValue is not null) oldValue.Updated -= OnPlotModelUpdatedForCursor;
        if (newValue is not null) newValue.Updated += OnPlotModelUpdatedForCursor;
    }

    private void OnPlotModelUpdatedForCursor(object? sender, EventArgs e)
    {
        // The plot model was updated (pan/zoom, rebuild): recompute the cursor's screen
        // position from its stored x.
        if (_cursorXData.HasValue) RefreshCursorOverlayScreenPosition();
    }

    /// <summary>
    /// Build-path heatmap. Reads the colour scale's unit and display range on the calling thread,
    /// then computes the grid inline or on a worker through ComputeAsync. The series is added to
    /// the given model only if the grid exists and the token is not cancelled. Cancellation raised
    /// inside the grid work surfaces as an exception from the await.
    /// </summary>
    private async Task AddHeatMapSeriesAsync(OxyPlot.PlotModel plotModel,
        IReadOnlyList<StationPlotModel> models,
        double minX, double maxX, double minY, double maxY,
        bool useDepth, bool offload, System.Threading.CancellationToken token)
    {
        if (models.Count == 0) return;

        var unit = ColorScale.DisplayUnit;
        double displayMin, displayMax;
        (displayMin, displayMax) = ColorScale.GetDisplayRange();

        var grid = await ComputeAsync(
            () => ComputeHeatmapGrid(models, minX, maxX, minY, maxY, useDepth, displayMin, displayMax, token, unit),
            offload, token);
        if (grid is null || token.IsCancellationRequested) return;

        plotModel.Series.Add(CreateHeatMapSeries(minX, maxX, grid.Value));
    }

    /// <summary>
    /// Rebuild-path heatmap. Runs synchronously against the current PlotModel and
    /// _stationPlotModels, and cannot be cancelled. It first refreshes the colour axis, or creates
    /// it, and keeps it hidden.
    /// </summary>
    private void AddHeatMapSeries(double minX, double maxX, double minY, double maxY, bool useDepth)
    {
        if (_stationPlotModels.Count == 0) return;
        if (ColorAxis is not null) ColorScale.UpdateColorAxis(ColorAxis);
        else
        {
            ColorAxis = ColorScale.CreateColorAxis();
            PlotModel.Axes.Add(ColorAxis);
        }
        ColorAxis.IsAxisVisible = false;
        double displayMin, displayMax; (displayMin, displayMax) = ColorScale.GetDisplayRange();
        var grid = ComputeHeatmapGrid(_stationPlotModels, minX, maxX, minY, maxY, useDepth, displayMin, displayMax, System.Threading.CancellationToken.None, ColorScale.DisplayUnit);
        if (grid is null) return;
        PlotModel.Series.Add(CreateHeatMapSeries(minX, maxX, grid.Value));
    }

    /// <summary>
    /// Spans the grid over the full X window and the Y limits that ComputeHeatmapGrid returned.
    /// Those limits can reach past the axis range so the data covers the model bottom. Bitmap
    /// rendering with interpolation smooths the 1500 by 500 cells.
    /// </summary>
    private static HeatMapSeries CreateHeatMapSeries(double minX, double maxX,
        (double[,] data, double min, double max) grid)
        => new()
        {
            X0 = minX,
            X1 = maxX,
            Y0 = grid.min,
            Y1 = grid.max,
            Data = grid.data,
            Interpolate = true,
            RenderMethod = HeatMapRenderMethod.Bitmap,
            ColorAxisKey = "ColorAxis"
        };

    // Size of the interpolated heatmap grid (columns x rows).
    private const int HeatmapHorizontalResolution = 1500;
    private const int HeatmapVerticalResolution = 500;

    /// <summary>
    /// Returns a grid indexed [column, row], where column i sits at xSamples[i] and row j at
    /// ySamples[j], or null for an empty list. A cell between the interpolated surface and the
    /// interpolated model bottom gets the values of the two stations bracketing its x. Each value
    /// is read down that station's node column at the cell's y, then the two are blended linearly
    /// by x. Cells outside that band are NaN, so nothing is drawn there. Columns run in parallel,
    /// each writing only its own column.
    /// </summary>
    internal static (double[,] data, double min, double max)? ComputeHeatmapGrid(
        IReadOnlyList<StationPlotModel> models,
        double minX, double maxX, double minY, double maxY,
        bool useDepth,
        double displayMin, double displayMax,
        System.Threading.CancellationToken token,
        ModelUnit unit = ModelUnit.Resistivity)
    {
        if (models.Count == 0) return null;

        // Sorting turns the bracketing search below into a single forward sweep and lets
        // LinearInterpolate binary-search the profiles.
        var orderedByX = models.OrderBy(m => m.ProfileCoordinate).ToList();

        // Raw profiles of (x, top-of-station) and (x, model bottom) in display coords,
        // sampled at every output column.
        var rawTopToProfile = orderedByX
            .Select(m => (x: m.ProfileCoordinate, elev: useDepth ? 0.0 : m.ZCoordinate))
            .ToArray();
        var rawModelBottomProfile = BuildModelBottomCurve(orderedByX, useDepth);

        // Evenly spaced, with both ends included. For example, minX 0 and maxX 1499 put column i
        // at x = i.
        var xSamples = Enumerable.Range(0, HeatmapHorizontalResolution)
            .Select(i => minX + i * (maxX - minX) / (HeatmapHorizontalResolution - 1))
            .ToArray();

        var smoothSurfaceElev = new double[HeatmapHorizontalResolution];
        for (int i = 0; i < HeatmapHorizontalResolution; i++)
            smoothSurfaceElev[i] = LinearInterpolate(rawTopToProfile, xSamples[i]);

        // The model bottom furthest along the display direction: the largest depth in depth mode,
        // the lowest elevation in elevation mode.
        var rawBottomMatchingDisplayScale = useDepth
            ? rawModelBottomProfile.Max(p => p.elev)
            : rawModelBottomProfile.Min(p => p.elev);

        // In elevation mode the grid's lower limit becomes the lowest model bottom whenever that
        // is finite and below maxY, otherwise minY. In depth mode the upper limit becomes the
        // larger of maxY and the deepest bottom. Example, elevation axis 10..110 with lowest
        // bottom 0: rows span 0..110. Depth axis 0..75 with deepest bottom 90: rows span 0..90.
        double heatmapMinY = !useDepth && double.IsFinite(rawBottomMatchingDisplayScale) && rawBottomMatchingDisplayScale < maxY
            ? rawBottomMatchingDisplayScale
            : minY;
        double heatmapMaxY = useDepth && double.IsFinite(rawBottomMatchingDisplayScale)
            ? Math.Max(maxY, rawBottomMatchingDisplayScale)
            : maxY;

        var smoothModelBottom = new double[HeatmapHorizontalResolution];
        for (int i = 0; i < HeatmapHorizontalResolution; i++)
            smoothModelBottom[i] = LinearInterpolate(rawModelBottomProfile, xSamples[i]);

        var ySamples = Enumerable.Range(0, HeatmapVerticalResolution)
            .Select(i => heatmapMinY + i * (heatmapMaxY - heatmapMinY) / (HeatmapVerticalResolution - 1))
            .ToArray();

        // For each output x, precompute the left bracketing station index and the
        // horizontal blend toward the next station so the inner loop only does lookups.
        var firstX = orderedByX[0].ProfileCoordinate;
        var lastX = orderedByX[^1].ProfileCoordinate;
        var leftIndex = new int[HeatmapHorizontalResolution];
        var horizontalBlend = new double[HeatmapHorizontalResolution];
        // seg only moves forward because xSamples ascend, so the sweep is linear in columns plus
        // stations. Example: with stations at 0 and 100, a column at 25 gets leftIndex 0 and blend
        // 0.25. Columns before the first station clamp their blend to 0. Beyond the last station
        // rightIndex equals seg, so the span is 0 and the blend is 0.
        int seg = 0;
        for (int i = 0; i < HeatmapHorizontalResolution; i++)
        {
            double cx = xSamples[i];
            while (seg + 1 < orderedByX.Count && orderedByX[seg + 1].ProfileCoordinate <= cx)
                seg++;
            leftIndex[i] = seg;

            int rightIndex = Math.Min(seg + 1, orderedByX.Count - 1);
            double span = orderedByX[rightIndex].ProfileCoordinate - orderedByX[seg].ProfileCoordinate;
            horizontalBlend[i] = span > 0 ? Math.Clamp((cx - orderedByX[seg].ProfileCoordinate) / span, 0.0, 1.0) : 0.0;
        }

        // Node columns are built once per station, not once per grid column. A station without
        // usable layers yields empty arrays, which the loop below checks.
        var nodes = orderedByX.Select(m => StationNodes.From(m, useDepth, unit)).ToArray();

        double logColorMin = Math.Log10(Math.Max(displayMin, 1e-6));
        double logColorMax = Math.Log10(Math.Max(displayMax, 1e-6));
        if (logColorMin > logColorMax) (logColorMin, logColorMax) = (logColorMax, logColorMin);

        var heatmapData = new double[HeatmapHorizontalResolution, HeatmapVerticalResolution];
        var parallelOpts = new System.Threading.Tasks.ParallelOptions { CancellationToken = token };
        System.Threading.Tasks.Parallel.For(0, HeatmapHorizontalResolution, parallelOpts, i =>
        {
            int leftIdx = leftIndex[i];
            int rightIdx = Math.Min(leftIdx + 1, nodes.Length - 1);
            double blend = horizontalBlend[i];

            var leftNode = nodes[leftIdx];
            var rightNode = nodes[rightIdx];

            double sSurfElev = smoothSurfaceElev[i];
            double sBotY = smoothModelBottom[i];
            // Taking the min and max makes the band test independent of direction: in depth mode
            // the surface is 0 and the bottom larger, while in elevation mode the bottom is
            // smaller.
            double bandLow = Math.Min(sSurfElev, sBotY);
            double bandHigh = Math.Max(sSurfElev, sBotY);
            for (int j = 0; j < HeatmapVerticalResolution; j++)
            {
                double cy = ySamples[j];
                // Outside the band between the surface and the model bottom nothing is drawn.
                if (cy < bandLow || cy > bandHigh)
                {
                    heatmapData[i, j] = double.NaN;
                    continue;
                }

                // A station without layers gives NaN. The next two lines then borrow the other
                // station's value, so the blend falls back to a single station; the cell stays NaN
                // only when both sides are NaN.
                double leftValue = leftNode.Elevation.Length > 0
                    ? EvaluateNodeColumn(leftNode.Elevation, leftNode.Value, cy)
                    : double.NaN;
                double rightValue = rightNode.Elevation.Length > 0
                    ? EvaluateNodeColumn(rightNode.Elevation, rightNode.Value, cy)
                    : double.NaN;
                if (double.IsNaN(leftValue)) leftValue = rightValue;
                if (double.IsNaN(rightValue)) rightValue = leftValue;
                // Linear blend by x: with leftValue 1, rightValue 2 and blend 0.25 the cell gets
                // 1.25.
                heatmapData[i, j] = leftValue + (rightValue - leftValue) * blend;
            }
        });
        return (heatmapData, heatmapMinY, heatmapMaxY);
    }

    // Raw profile of (x, bottom-of-station-in-display-coords), same form as the
    // surface curve. Computed once per build instead of separately in every parallel task.
    private static (double x, double elev)[] BuildModelBottomCurve(IEnumerable<StationPlotModel> orderedByX, bool useDepth) =>
        orderedByX.Select(m =>
        {
            double midPoint = useDepth ? 0.0 : m.ZCoordinate;
            // Counts only layers with positive resistivity and thickness, the same filter that
            // StationNodes and the bars apply. Example: elevation 100 with layers of 20 and 30
            // puts the bottom at 50, and in depth mode the bottom is at 50 below 0.
            double totalThickness = m.Layers.Where(l => l.Resistivity > 0 && l.Thickness > 0).Sum(l => l.Thickness);
            return (
                x: m.ProfileCoordinate,
                elev: useDepth ? midPoint + totalThickness : midPoint - totalThickness
            );
        }).ToArray();

    // Linear interpolation on a sorted (x-ascending) raw profile, clamped at
    // both ends. Used to sample the heatmap's smoothed surface/bottom curves
    // at each x column.
    private static double LinearInterpolate((double x, double elev)[] raw, double x)
    {
        int count = raw.Length;
        // Both callers pass profiles built after ComputeHeatmapGrid has checked that the station
        // list is not empty. Outside the profile the end value is held. Inside, the binary search
        // narrows lo and hi to the bracketing pair. Example: points (0, 100) and (10, 90) at x =
        // 2.5 give 97.5.
        if (count == 0) throw new ArgumentException("No raw points provided", nameof(raw));
        if (x <= raw[0].x) return raw[0].elev;
        if (x >= raw[count - 1].x) return raw[count - 1].elev;
        int lo = 0, hi = count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (raw[mid].x == x) return raw[mid].elev;
            if (raw[mid].x > x) hi = mid; else lo = mid;
        }
        if (raw[lo].x == x) return raw[lo].elev;
        if (raw[hi].x == x) return raw[hi].elev;
        double x0 = raw[lo].x, y0 = raw[lo].elev, x1 = raw[hi].x, y1 = raw[hi].elev;
        double ratio = (x - x0) / (x1 - x0);
        return y0 + (y1 - y0) * ratio;
    }

    /// <summary>Evaluates a station's piecewise-linear node profile at grid y: clamps to the end values outside the node range and otherwise interpolates between the two nodes bracketing y, found by binary search.</summary>
    private static double EvaluateNodeColumn(
        ReadOnlySpan<double> elevations, ReadOnlySpan<double> values, double y)
    {
        int n = elevations.Length;
        // The flag named descending is true when elevations increase along the array, which is the
        // depth layout (top 0, deeper nodes larger); elevation-mode columns decrease. The two end
        // tests clamp to the top and bottom values. Inside, lo stays on the top side of y.
        // Example: nodes 100, 90, 65, 50 and y = 80 bracket 90 and 65, giving relblend (80 - 90) /
        // (65 - 90) = 0.4.
        bool descending = elevations[0] < elevations[n - 1];
        if (descending ? y <= elevations[0] : y >= elevations[0]) return values[0];
        if (descending ? y >= elevations[n - 1] : y <= elevations[n - 1]) return values[n - 1];
        int lo = 0, hi = n - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (descending ? elevations[mid] <= y : elevations[mid] >= y) lo = mid;
            else hi = mid;
        }
        // Equal adjacent elevations would divide by zero, so in that case the lower-index value is
        // returned.
        double elteSpan = elevations[hi] - elevations[lo];
        double relblend = elteSpan != 0 ? (y - elevations[lo]) / elteSpan : 0.0;
        return values[lo] + (values[hi] - values[lo]) * relblend;
    }

    /// <summary>
    /// Swaps in a new empty list instead of clearing the old one, because an overlap pass may still
    /// be iterating the old list outside the lock.
    /// </summary>
    internal void ClearLayerCells()
    {
        lock (_layerCellsLock)
        {
            _layerCells = new List<LayerCell>();
        }
    }

    private void AddOverlapCells(IReadOnlyList<LayerCell> cells)
    {
        if (cells.Count == 0) return;
        lock (_layerCellsLock)
        {
            var merged = new List<LayerCell>(_layerCells.Count + cells.Count);
            merged.AddRange(_layerCells);
            merged.AddRange(cells);
            _layerCells = merged;
        }
        _lastAppliedXUnitsPerPixel = double.NaN;
        _lastAppliedYUnitsPerPixel = double.NaN;
        ScheduleOverlapPass(this, EventArgs.Empty);
    }

    /// <summary>
    /// Every plot update and every change of the X or left Y axis schedules a debounced overlap
    /// pass. XAxis and YLeftAxis must already be set, so InitPlotModel calls this only after
    /// creating both. Resetting the last-applied scales lets the first pass apply.
    /// </summary>
    internal void AttachOverlapHooks()
    {
        _plotUpdatedHandler = ScheduleOverlapPass;
        _xAxisChangedHandler = ScheduleOverlapPass;
        _yAxisChangedHandler = ScheduleOverlapPass;
        _attachedPlotModel = PlotModel;
        PlotModel.Updated += _plotUpdatedHandler;
        XAxis!.AxisChanged += _xAxisChangedHandler;
        YLeftAxis!.AxisChanged += _yAxisChangedHandler;
        _lastAppliedXUnitsPerPixel = double.NaN;
        _lastAppliedYUnitsPerPixel = double.NaN;
    }

    private void DetachOverlapHooks()
    {
        if (_attachedPlotModel != null && _plotUpdatedHandler != null)
            _attachedPlotModel.Updated -= _plotUpdatedHandler;
        if (XAxis != null && _xAxisChangedHandler != null) XAxis.AxisChanged -= _xAxisChangedHandler;
        if (YLeftAxis != null && _yAxisChangedHandler != null) YLeftAxis.AxisChanged -= _yAxisChangedHandler;
        _attachedPlotModel = null;
        _plotUpdatedHandler = null;
        _xAxisChangedHandler = null;
        _yAxisChangedHandler = null;
        _overlapSettleTimer?.Stop();
        _lastAppliedXUnitsPerPixel = double.NaN;
        _lastAppliedYUnitsPerPixel = double.NaN;
    }

    internal void ScheduleOverlapPass(object? sender, EventArgs e)
    {
        // PlotModel.Updated fires for every frame of a pan. Use a settle timer to coalesce
        // such a burst into a single trailing overlap pass once input goes quiet.
        System.Threading.Interlocked.Increment(ref _overlapTicket);
        // The timer is created on first use with Background dispatcher priority, so it ticks on
        // the UI thread. Stop followed by Start restarts the 150 ms countdown, so a burst of
        // events leads to a single pass after the last one.
        if (_overlapSettleTimer == null)
        {
            _overlapSettleTimer = new Avalonia.Threading.DispatcherTimer(
                Avalonia.Threading.DispatcherPriority.Background) { Interval = OverlapSettleDelay };
            _overlapSettleTimer.Tick += OnOverlapSettle;
        }
        _overlapSettleTimer.Stop();
        _overlapSettleTimer.Start();
    }

    /// <summary>
    /// Passes the current ticket, which ties any retries of TryApplyOverlap to this settle.
    /// </summary>
    private void OnOverlapSettle(object? sender, EventArgs e)
    {
        _overlapSettleTimer!.Stop();
        TryApplyOverlap(_overlapTicket, 0);
    }

    private void TryApplyOverlap(int ticket, int attempt)
    {
        if (ticket != _overlapTicket) return;
        // A zero-size plot area would give infinite units per pixel, so the pass is retried
        // instead. The retries go up to attempt six. A new ScheduleOverlapPass in between changes
        // the ticket and ends the retry chain.
        if (PlotModel.PlotArea.Width <= 0 || PlotModel.PlotArea.Height <= 0)
        {
            // The plot area may not be measured yet; retry on later frames, giving up after a few so a never-measured control doesn't spin.
            if (attempt >= 6) return;
            _dispatcher.Post(() => TryApplyOverlap(ticket, attempt + 1),
                Avalonia.Threading.DispatcherPriority.Background);
            return;
        }
        // Axis span divided by plot-area pixels gives axis units per pixel. A 400 m wide X window
        // over 800 px is 0.5 m per pixel, so the one-pixel overlap becomes 0.5 m.
        double xUnitsPerPixel = Math.Abs(XAxis!.ActualMaximum - XAxis.ActualMinimum) / PlotModel.PlotArea.Width;
        double yUnitsPerPixel = Math.Abs(YLeftAxis!.ActualMaximum - YLeftAxis.ActualMinimum) / PlotModel.PlotArea.Height;
        if (!double.IsFinite(xUnitsPerPixel) || !double.IsFinite(yUnitsPerPixel)
            || xUnitsPerPixel <= 0 || yUnitsPerPixel <= 0) return;
        if (!ApplyPixelOverlap(xUnitsPerPixel, yUnitsPerPixel)) return;
        // Redraws without updateData, which is enough for changed annotation bounds. Nothing is
        // invalidated when ApplyPixelOverlap changed nothing.
        PlotModel.InvalidatePlot(updateData: false);
    }

    private bool ApplyPixelOverlap(double xUnitsPerPixel, double yUnitsPerPixel)
    {
        // Guard re-entry: cell.Rect.MinimumX/MaximumX property writes can lead back here
        // via Updated -> ScheduleOverlapPass -> TryApplyOverlap -> ApplyPixelOverlap.
        // Skip a re-entrant apply so the first update's writes are the last.
        if (_applyingOverlap) return false;
        // Only re-apply when seam width would change by >5%.
        if (!(xUnitsPerPixel > 0) || !(yUnitsPerPixel > 0)) return false;
        // Relative change measured against the new scale. Going from 0.10 to 0.104 units per pixel
        // is about 3.8% and is skipped; 0.10 to 0.11 is about 9% and reapplies. A NaN left by a
        // reset always counts as changed.
        bool xChanged = !double.IsFinite(_lastAppliedXUnitsPerPixel)
                        || Math.Abs(xUnitsPerPixel - _lastAppliedXUnitsPerPixel) / Math.Max(xUnitsPerPixel, 1e-12) > 0.05;
        bool yChanged = !double.IsFinite(_lastAppliedYUnitsPerPixel)
                        || Math.Abs(yUnitsPerPixel - _lastAppliedYUnitsPerPixel) / Math.Max(yUnitsPerPixel, 1e-12) > 0.05;
        if (!xChanged && !yChanged) return false;

        List<LayerCell> cells;
        lock (_layerCellsLock)
        {
            if (_layerCells.Count == 0) return false;
            // Only the reference is taken under the lock. The writes below go to annotations
            // outside the lock, which works because other code replaces the list instead of
            // changing it.
            cells = _layerCells;
        }
        _lastAppliedXUnitsPerPixel = xUnitsPerPixel;
        _lastAppliedYUnitsPerPixel = yUnitsPerPixel;
        double extX = xUnitsPerPixel * OverlapPixels;
        double extY = yUnitsPerPixel * OverlapPixels;
        _applyingOverlap = true;
        try
        {
            foreach (var cell in cells)
            {
                // Each edge is set from its stored base bound, not from the current rectangle, so
                // repeated passes do not accumulate. Only edges flagged as touching another cell
                // grow; free outer edges stay at their true position.
                cell.Rect.MinimumX = cell.BaseLeft   - (cell.HasLeft  ? extX : 0);
                cell.Rect.MaximumX = cell.BaseRight  + (cell.HasRight ? extX : 0);
                cell.Rect.MinimumY = cell.BaseBottom - (cell.HasBelow ? extY : 0);
                cell.Rect.MaximumY = cell.BaseTop    + (cell.HasAbove ? extY : 0);
            }
        }
        finally
        {
            _applyingOverlap = false;
        }

        return true;
    }

    /// <summary>
    /// Empties both station collections and redraws at once, without checking
    /// SuppressAutonomousRebuild. RebuildModel's empty branch removes all series and annotations
    /// and clears HasPlotData.
    /// </summary>
    public void ClearPlot()
    {
        _stationPlotModels = Array.Empty<StationPlotModel>();
        _heatmapModels = Array.Empty<HeatmapModelPoint>();
        RebuildModel();
    }

    /// <summary>
    /// Redraws in place through RebuildModel without checking SuppressAutonomousRebuild. The
    /// current PlotModel instance and the selection are kept, unlike the build path, which resets
    /// the selection.
    /// </summary>
    public void SetModelData(IReadOnlyList<StationPlotModel> stations)
    {
        _stationPlotModels = stations;
        RebuildHeatmapModels();
        RebuildModel();
    }

    /// <summary>
    /// DOI is kept only when it is positive and finite; otherwise it is stored as null.
    /// RebuildModel tests these values to decide whether to draw the DOI mask.
    /// </summary>
    private void RebuildHeatmapModels() => _heatmapModels = _stationPlotModels.Select(s => new HeatmapModelPoint(
        s.ProfileCoordinate,
        s.ZCoordinate,
        s.DOI is > 0 and var d && double.IsFinite(d) ? d : (double?)null,
        s.Layers.Select(l => l.Resistivity).ToArray(),
        s.Layers.Select(l => l.Thickness).ToArray())).ToList();

    /// <summary>
    /// Initializes the OxyPlot model, including axes, background color, and styling.
    /// </summary>
    private void InitPlotModel()
    {
        // Assigning through the property connects the cursor Updated hook to this first model.
        PlotModel = new PlotModel
        {
            Title = PlotTitle,
            IsLegendVisible = false,
            PlotMargins = ModelPlotMargins,
            Padding = ModelPlotPadding
        };

        var backgroundColor = _oxyResourceResolver.GetColor("Material.surfaceContainerLow");
        PlotModel.Background = backgroundColor;

        var xAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Key = ModelXAxisKey,
            Title = TEMImage.Lang.Resources.DataPlot_DistanceAxis,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            IsZoomEnabled = true,
            IsPanEnabled = true,
            MinimumPadding = 0.03,
            MaximumPadding = 0.03
        };
        XAxis = xAxis;
        PlotModel.Axes.Add(xAxis);

        var yAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Key = ModelYAxisKey,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            MajorStep = ElevationMajorTickInterval,
            MinorStep = ElevationMinorTickInterval,
            TickStyle = TickStyle.Outside,
            MajorTickSize = 7,
            MinorTickSize = 4,
        };
        // Depth mode reverses the axis (start 1, end 0), so depth grows downward. Elevation keeps
        // the normal direction and formats labels with up to two decimals in invariant culture.
        if (VerticalMode == ModelVerticalMode.Depth)
        {
            yAxis.StartPosition = 1;
            yAxis.EndPosition = 0;
            yAxis.LabelFormatter = null;
        }
        else
        {
            yAxis.StartPosition = 0;
            yAxis.EndPosition = 1;
            yAxis.LabelFormatter = v => v.ToString("0.##", CultureInfo.InvariantCulture);
        }
        PlotModel.Axes.Add(yAxis);
        YLeftAxis = yAxis;

        // Both hooks use the axes assigned just above, so these calls must come after the X and
        // left axis setup.
        AttachOverlapHooks();

        AttachSelectionMarkerToAxis(yAxis);

        // Right-hand data-fit axis fixed at 0..6 with integer ticks, and with pan and zoom
        // disabled, so the data-fit curve keeps its scale while the model axes move.
        var yRightAxis = new LinearAxis
        {
            Position = AxisPosition.Right,
            Key = DatafitYAxisKey,
            MajorGridlineStyle = LineStyle.None,
            MinorGridlineStyle = LineStyle.None,
            IsZoomEnabled = false,
            IsPanEnabled = false,
            Minimum = 0,
            Maximum = 6,
            MajorStep = 1,
            MinorStep = 1,
            StringFormat = "0"
        };
        PlotModel.Axes.Add(yRightAxis);
        YRightAxis = yRightAxis;

        _plotStyler.ApplyStyling(PlotModel, runOnUiThread: true);

        // Runs after the styler, so the right axis's visibility and tick settings written here are
        // the final ones.
        ApplyDataFitAxisPresentation(yRightAxis);
    }

    /// <summary>
    /// Builds a fresh <see cref="OxyPlot.PlotModel"/> for the supplied station
    /// list synchronously. Constructs all axes / series / annotations /
    /// resistivity heatmap before returning. Re-reads every user-tunable setting
    /// (color scale, DOI line, vertical mode, bar width, etc.) at the moment of
    /// the build.
    ///
    /// Mutates VM-side state (<see cref="_stationPlotModels"/>, axes references,
    /// <see cref="XAbsMin"/>/<see cref="XAbsMax"/>) because the cursor and
    /// selection handlers read those after the build.
    /// </summary>
    public OxyPlot.PlotModel BuildPlotModel(
        IReadOnlyList<StationPlotModel> stations,
        bool? useDepth = null, bool? wantsBars = null, bool? wantsHeatmap = null)
        => BuildPlotModelInternalAsync(stations, useDepth, wantsBars, wantsHeatmap,
            offload: false, System.Threading.CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Background variant of <see cref="BuildPlotModel"/>: the heatmap grid math
    /// and layer cell geometry run on a worker. Vertical mode, bars and heatmap
    /// can be overridden per call; everything else comes from the current VM
    /// state. Supports cooperative cancellation via the supplied token.
    /// </summary>
    public Task<OxyPlot.PlotModel> BuildPlotModelAsync(
        IReadOnlyList<StationPlotModel> stations,
        bool? useDepth = null, bool? wantsBars = null, bool? wantsHeatmap = null,
        System.Threading.CancellationToken token = default)
        => BuildPlotModelInternalAsync(stations, useDepth, wantsBars, wantsHeatmap,
            offload: true, token);

    // Runs the work on a background thread when offload is set, inline otherwise.
    private static Task<T> ComputeAsync<T>(Func<T> work, bool offload, System.Threading.CancellationToken token)
        => offload ? System.Threading.Tasks.Task.Run(work, token) : System.Threading.Tasks.Task.FromResult(work());

    /// <summary>
    /// With offload false every awaited task is already complete, so the method runs to the end on
    /// the calling thread and BuildPlotModel's blocking wait returns at once. With offload true
    /// only the heatmap grid and bar geometry leave the caller's thread. Cancellation noticed
    /// between steps returns the partly built model without raising PlotModel or setting
    /// HasPlotData. Cancellation inside a step surfaces as an exception from its await.
    /// </summary>
    private async Task<OxyPlot.PlotModel> BuildPlotModelInternalAsync(
        IReadOnlyList<StationPlotModel> stations,
        bool? useDepth, bool? wantsBars, bool? wantsHeatmap,
        bool offload, System.Threading.CancellationToken token)
    {
        // Take over the new station list and reset the selection; unset options fall
        // back to the current VM settings.
        _stationPlotModels = stations;
        // A new station list invalidates the selection, so both marker states are cleared. The new
        // model starts without marker annotations.
        _selectionMarkerX = null;
        _selectionMarkerModelIds.Clear();
        RebuildHeatmapModels();
        // Null overrides take the current view-model settings. A caller can force depth mode for
        // one build, for example, without changing VerticalMode.
        useDepth ??= VerticalMode == ModelVerticalMode.Depth;
        wantsBars ??= DisplayMode.HasFlag(ModelDisplayMode.Bar1D);
        wantsHeatmap ??= DisplayMode.HasFlag(ModelDisplayMode.Interpolated);


        var pm = new PlotModel
        {
            Title = null,
            IsLegendVisible = false,
            PlotMargins = ModelPlotMargins,
            Padding = ModelPlotPadding
        };

        var backgroundColor = _oxyResourceResolver.GetColor("Material.surfaceContainerLow");
        pm.Background = backgroundColor;

        var xAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            Key = ModelXAxisKey,
            Title = TEMImage.Lang.Resources.DataPlot_DistanceAxis,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            IsZoomEnabled = true,
            IsPanEnabled = true,
            MinimumPadding = 0.03,
            MaximumPadding = 0.03
        };
        XAxis = xAxis;
        pm.Axes.Add(xAxis);

        var yAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Key = ModelYAxisKey,
            MajorGridlineStyle = LineStyle.Solid,
            MinorGridlineStyle = LineStyle.None,
            MajorStep = ElevationMajorTickInterval,
            MinorStep = ElevationMinorTickInterval,
            TickStyle = TickStyle.Outside,
            MajorTickSize = 7,
            MinorTickSize = 4,
        };
        if (useDepth.Value)
        {
            yAxis.StartPosition = 1;
            yAxis.EndPosition = 0;
            yAxis.LabelFormatter = null;
        }
        else
        {
            yAxis.StartPosition = 0;
            yAxis.EndPosition = 1;
            yAxis.LabelFormatter = v => v.ToString("0.##", CultureInfo.InvariantCulture);
        }
        pm.Axes.Add(yAxis);
        YLeftAxis = yAxis;

        var yRightAxis = new LinearAxis
        {
            Position = AxisPosition.Right,
            Key = DatafitYAxisKey,
            MajorGridlineStyle = LineStyle.None,
            MinorGridlineStyle = LineStyle.None,
            IsZoomEnabled = false,
            IsPanEnabled = false,
            Minimum = 0,
            Maximum = 6,
            MajorStep = 1,
            MinorStep = 1,
            StringFormat = "0"
        };
        pm.Axes.Add(yRightAxis);
        YRightAxis = yRightAxis;

        _plotStyler.ApplyStyling(pm, runOnUiThread: true);

        ApplyDataFitAxisPresentation(yRightAxis);

        // Swap in the new PlotModel (re-wiring the cursor hook); the property change
        // notification is raised once the build is complete.
        SetPlotModelForBuild(pm);
        // The swap just above must come before the bar, DOI and data-fit steps, because those add
        // to PlotModel rather than to pm. The marker hook then moves to the new left axis, and a
        // new hidden colour axis is added for the heatmap.
        AttachSelectionMarkerToAxis(YLeftAxis);
        ColorAxis = ColorScale.CreateColorAxis();
        ColorAxis.IsAxisVisible = false;
        pm.Axes.Add(ColorAxis);

        // Empty input still returns a styled model with axes. HasPlotData becomes false, and both
        // the staged X window and the overlap cells are dropped.
        if (stations.Count == 0)
        {
            _pendingInitialXWindow = null;
            ClearLayerCells();
            HasPlotData = false;
            OnPropertyChanged(nameof(PlotModel));
            PlotModel.InvalidatePlot(updateData: true);
            return pm;
        }

        // Duplicate positions collapse to one key. Two stations at 100 and one at 200 give [100,
        // 200].
        var logicalXValues = stations.GroupBy(s => s.ProfileCoordinate).Select(g => g.Key).OrderBy(v => v).ToArray();

        double minX, maxX;
        if (logicalXValues.Length == 0)
        {
            _pendingInitialXWindow = null;
            ClearLayerCells();
            HasPlotData = false;
            OnPropertyChanged(nameof(PlotModel));
            return pm;
        }

        var minProfile = logicalXValues.First();
        var maxProfile = logicalXValues.Last();
        bool singleProfilePoint = logicalXValues.Length == 1;
        // The X window pads the station extent by 3% of its span. Positions 100..500 give span 400
        // and padding 12, so the window is 88..512. A single position uses SingleModelHalfSpan
        // instead. The span floor of 1e-6 and the check that follows keep the range non-empty.
        var spanProfile = Math.Max(1e-6, maxProfile - minProfile);
        double defaultPadding = spanProfile * 0.03;
        minX = singleProfilePoint ? minProfile - SingleModelHalfSpan : minProfile - defaultPadding;
        maxX = singleProfilePoint ? maxProfile + SingleModelHalfSpan : maxProfile + defaultPadding;
        if (maxX - minX < 1e-6) maxX = minX + 1e-6;

        XAbsMin = minX;
        XAbsMax = maxX;
        xAxis.AbsoluteMinimum = minX;
        xAxis.AbsoluteMaximum = maxX;
        // Padding is zeroed for a single position because the window already carries the half-span
        // margin.
        xAxis.MinimumPadding = singleProfilePoint ? 0 : 0.03;
        xAxis.MaximumPadding = singleProfilePoint ? 0 : 0.03;
        // Sets the full-range view first; a staged window below can narrow it afterwards.
        xAxis.Zoom(minX, maxX);

        // The absolute limits are widened to include the staged window before zooming, so the zoom
        // is not clamped to the new station extent. A staged 50..300 against an extent of 88..512
        // gives absolute limits 50..512 and a view of 50..300.
        if (_pendingInitialXWindow is { } initialWindow)
        {
            _pendingInitialXWindow = null;
            xAxis.AbsoluteMinimum = Math.Min(xAxis.AbsoluteMinimum, initialWindow.Min);
            xAxis.AbsoluteMaximum = Math.Max(xAxis.AbsoluteMaximum, initialWindow.Max);
            XAbsMin = xAxis.AbsoluteMinimum;
            XAbsMax = xAxis.AbsoluteMaximum;
            xAxis.Zoom(initialWindow.Min, initialWindow.Max);
        }

        // Vertical range from DOI or layer extents, as computed by ComputeVerticalRange. Pinned
        // limits replace it only at the end, in ApplyCustomYAxisLimits.
        var (minY, maxY) = ComputeVerticalRange(_stationPlotModels, useDepth.Value);
        yAxis.Zoom(minY, maxY);

        // Old cells refer to annotations of the previous model, so they are dropped before new
        // bars are recorded.
        ClearLayerCells();

        // Heatmap is added before the bars so the bars draw over it.
        if (wantsHeatmap.Value)
        {
            await AddHeatMapSeriesAsync(pm, stations, minX, maxX, minY, maxY, useDepth.Value, offload, token);
            if (token.IsCancellationRequested) return pm;
        }

        if (wantsBars.Value)
        {
            await AddBarAnnotationsAsync(stations, offload, token);
            if (token.IsCancellationRequested) return pm;
        }

        // The DOI mask accompanies only the heatmap. Bars-only builds fade below the DOI through
        // the bar style instead.
        if (wantsHeatmap.Value && _stationPlotModels.Any(m => m.DOI > 0)) AddDoiMask();
        if (ShowDoiLine) AddDoiLineAnnotation();
        if (ShowDataFitLine) AddDataFitLineAnnotation();

        // Applied last, so pinned limits override the computed ranges set above.
        ApplyCustomYAxisLimits(yAxis, yRightAxis);
        HasPlotData = true;
        // The PlotModel change is raised only here, once all series and annotations are in place.
        OnPropertyChanged(nameof(PlotModel));
        PlotModel.InvalidatePlot(updateData: true);
        return pm;
    }

    /// <summary>Swaps a freshly built PlotModel into the VM, re-wiring the cursor hook, without raising the property change (the build raises it when done).</summary>
    private void SetPlotModelForBuild(OxyPlot.PlotModel pm)
    {
        SetPlotModelCore(pm);
    }

    /// <summary>Stages an X-axis window to be re-applied during the next
    /// <see cref="BuildPlotModel"/> / <see cref="BuildPlotModelAsync"/> call,
    /// after the full-range reset at the start of that build.</summary>
    public void SetInitialXWindowForNextBuild(double min, double max)
    {
        // A window that is non-finite or has max not above min is ignored, and any window staged
        // earlier stays staged.
        if (double.IsFinite(min) && double.IsFinite(max) && max > min)
            _pendingInitialXWindow = (min, max);
    }

    /// <summary>
    /// A single pinned left limit is paired with the axis's current ActualMaximum or ActualMinimum
    /// as the other end. The right axis gets its limits written as Minimum and Maximum and is also
    /// zoomed to them. An empty or reversed right pair falls back to 0..6, for example min 5 with
    /// the default max 6 stays, while min 7 resets to 0..6.
    /// </summary>
    private void ApplyCustomYAxisLimits(LinearAxis yLeft, LinearAxis yRight)
    {
        if (LeftYAxisMin != null && LeftYAxisMax != null)
            yLeft.Zoom(LeftYAxisMin.Value, LeftYAxisMax.Value);
        else if (LeftYAxisMin != null)
            yLeft.Zoom(LeftYAxisMin.Value, yLeft.ActualMaximum);
        else if (LeftYAxisMax != null)
            yLeft.Zoom(yLeft.ActualMinimum, LeftYAxisMax.Value);

        var rightMin = RightYAxisMin ?? 0.0;
        var rightMax = RightYAxisMax ?? 6.0;
        if (!(rightMax > rightMin))
        {
            rightMin = 0;
            rightMax = 6;
        }
        yRight.Minimum = rightMin;
        yRight.Maximum = rightMax;
        yRight.Zoom(rightMin, rightMax);
        ApplyDataFitAxisPresentation(yRight);
    }

    /// <summary>
    /// In-place redraw for settings changes. It keeps the PlotModel, its axes and hooks, resets the
    /// X view to the full station range, recomputes the Y range, clears all series and annotations
    /// and redraws them from the current settings. Unlike the build path it runs synchronously and
    /// keeps the selection, restoring its markers afterwards.
    /// </summary>
    private void RebuildModel()
    {
        var backgroundColor = _oxyResourceResolver.GetColor("Material.surfaceContainerLow");
        PlotModel.Background = backgroundColor;

        _plotStyler.ApplyStyling(PlotModel, runOnUiThread: true);
        ApplyDataFitAxisPresentation(YRightAxis!);

        // RebuildModel reuses the existing PlotModel and its axes, unlike the build methods. An
        // empty station list clears the previous annotations and series and stops here.
        if (_stationPlotModels.Count == 0)
        {
            ClearLayerCells();
            PlotModel.Annotations.Clear();
            PlotModel.Series.Clear();
            HasPlotData = false;
            PlotModel.InvalidatePlot(updateData: true);
            return;
        }

        // Several stations may share one logical position; the axis range uses each position once.
        var logicalXValues = _stationPlotModels.GroupBy(s => s.ProfileCoordinate).Select(g => g.Key).OrderBy(v => v).ToArray();

        if (logicalXValues.Length == 0)
        {
            ClearLayerCells();
            HasPlotData = false;
            return;
        }

        // The vertical direction is switched on the existing axis here, because this path does not
        // create new axes.
        if (VerticalMode == ModelVerticalMode.Depth)
        {
            YLeftAxis!.StartPosition = 1;
            YLeftAxis.EndPosition = 0;
            YLeftAxis.LabelFormatter = null;
        }
        else
        {
            YLeftAxis!.StartPosition = 0;
            YLeftAxis.EndPosition = 1;
            YLeftAxis.LabelFormatter = v => v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        var minProfile = logicalXValues.First();
        var maxProfile = logicalXValues.Last();
        bool singleProfilePoint = logicalXValues.Length == 1;
        var spanProfile = Math.Max(1e-6, maxProfile - minProfile);
        var defaultPadding = spanProfile * 0.03;
        double minX = singleProfilePoint ? minProfile - SingleModelHalfSpan : minProfile - defaultPadding;
        double maxX = singleProfilePoint ? maxProfile + SingleModelHalfSpan : maxProfile + defaultPadding;
        if (maxX - minX < 1e-6) maxX = minX + 1e-6;

        XAbsMin = minX;
        XAbsMax = maxX;
        XAxis!.AbsoluteMinimum = minX;
        XAxis.AbsoluteMaximum = maxX;
        XAxis.MinimumPadding = singleProfilePoint ? 0 : 0.03;
        XAxis.MaximumPadding = singleProfilePoint ? 0 : 0.03;
        XAxis.Zoom(minX, maxX);

        double rightTickMax;
        double rightTickMin;
        (rightTickMin, rightTickMax) = ComputeVerticalRange(_stationPlotModels, VerticalMode == ModelVerticalMode.Depth);
        double minY = rightTickMin;
        double maxY = rightTickMax;
        YLeftAxis.Zoom(minY, maxY);

        ClearLayerCells();
        // Clearing annotations also removes the selection markers and the DOI and data-fit
        // overlays. Markers come back through RefreshSelectionMarker at the end.
        PlotModel.Annotations.Clear();
        PlotModel.Series.Clear();

        // Reuses the colour axis when one exists and refreshes it from the colour scale, so
        // repeated rebuilds do not stack colour axes.
        if (ColorAxis is not null)
        {
            ColorScale.UpdateColorAxis(ColorAxis);
            ColorAxis.IsAxisVisible = false;
        }
        else
        {
            ColorAxis = ColorScale.CreateColorAxis();
            ColorAxis.IsAxisVisible = false;
            PlotModel.Axes.Add(ColorAxis);
        }
        OnPropertyChanged(nameof(PlotModel));

        if (DisplayMode.HasFlag(ModelDisplayMode.Interpolated))
            AddHeatMapSeries(minX, maxX, minY, maxY, VerticalMode == ModelVerticalMode.Depth);

        if (DisplayMode.HasFlag(ModelDisplayMode.Bar1D))
            AddBarAnnotations();

        // Tests the derived heatmap points, which hold a DOI only when it is positive and finite;
        // the build path tests the station DOI directly.
        if (DisplayMode.HasFlag(ModelDisplayMode.Interpolated) && _heatmapModels.Any(m => m.Doi is > 0)) AddDoiMask();
        if (ShowDoiLine) AddDoiLineAnnotation();
        if (ShowDataFitLine) AddDataFitLineAnnotation();

        if (YLeftAxis is not null && YRightAxis is not null)
            ApplyCustomYAxisLimits(YLeftAxis, YRightAxis);

        // invalidate is false because the InvalidatePlot just below also picks up the marker
        // changes.
        RefreshSelectionMarker(invalidate: false);
        HasPlotData = true;
        PlotModel.InvalidatePlot(updateData: true);
    }

    /// <summary>
    /// Hides the right axis when the data-fit line is off. Otherwise only whole values get labels:
    /// a tick at 2.0 prints "2", while a tick such as 2.5 gets an empty label.
    /// </summary>
    private void ApplyDataFitAxisPresentation(LinearAxis yRight)
    {
        if (!ShowDataFitLine)
        {
            yRight.IsAxisVisible = false;
            return;
        }

        yRight.LabelFormatter = value => Math.Abs(value - Math.Round(value)) < 1e-9
            ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture)
            : string.Empty;
        yRight.TickStyle = TickStyle.Outside;
        yRight.MajorTickSize = 7;
        yRight.MinorTickSize = 0;
        yRight.MajorStep = 1;
        yRight.MinorStep = 1;
        yRight.IsAxisVisible = true;
    }

    /// <summary>
    /// Any positive finite DOI makes the range follow the deepest DOI plus 25% padding; otherwise
    /// the layer stacks set it, with 5% padding of at least 0.5. Example: Z 100 with DOI 40 and Z
    /// 90 with DOI 60 give padding 15, a depth range of 0..75 and an elevation range of min(60, 30)
    /// - 15 = 15 up to 100. Without DOI, a 30 m stack in depth mode gives 0..31.5.
    /// </summary>
    private static (double min, double max) ComputeVerticalRange(
        IReadOnlyList<StationPlotModel> stations, bool useDepth)
    {
        var doiValues = stations.Select(m => m.DOI).Where(v => v > 0 && double.IsFinite(v)).ToArray();
        if (doiValues.Length > 0)
        {
            var maxDoi = doiValues.Max();
            var doiPadding = 0.25 * maxDoi;
            if (useDepth)
                return (0, maxDoi + doiPadding);

            var maxElevation = stations.DefaultIfEmpty().Max(m => m?.ZCoordinate ?? 0);
            var minElevation = stations.Where(m => m.DOI > 0 && double.IsFinite(m.DOI))
                .Min(m => m.ZCoordinate - m.DOI) - doiPadding;
            // For a flat or inverted result the top is rebuilt from the bottom plus the padded
            // DOI, so the range stays non-empty.
            if (!(maxElevation > minElevation)) maxElevation = minElevation + maxDoi + doiPadding;
            return (minElevation, maxElevation);
        }

        if (useDepth)
        {
            var maxLayerDepth = stations.Max(s => s.Layers.Sum(l => Math.Max(0, l.Thickness)));
            // The 0.5 floor keeps some margin for very thin models; the 1e-6 floor keeps the
            // factor positive.
            var depthPadding = Math.Max(0.5, 0.05 * Math.Max(1e-6, maxLayerDepth));
            return (0, maxLayerDepth + depthPadding);
        }

        var maxElev = stations.Max(s => s.ZCoordinate);
        var minElev = stations.Min(s => s.ZCoordinate - s.Layers.Sum(l => Math.Max(0, l.Thickness)));
        var padding = Math.Max(0.5, 0.05 * Math.Max(1e-6, maxElev - minElev));
        return (minElev - padding, maxElev + padding);
    }

    /// <summary>Snapshot of the per-build styling, keeping the Color Scale and DOI settings (which live on the VM).</summary>
    private bool TryHoistBarStyle(out BarStyle style)
    {
        style = default;
        // Returns false, so no bars are drawn, when the colour range is not positive and
        // increasing or the palette is empty, because ColorFromLogPalette needs a positive log
        // range. Every value the worker needs is copied into BarStyle, so the static BuildBarCells
        // reads nothing from the view model.
        if (!(ColorScale.ColorScaleMin > 0.0) || !(ColorScale.ColorScaleMax > ColorScale.ColorScaleMin)
            || ColorScale.CurrentPalette.Colors.Count == 0)
            return false;

        double displayMin, displayMax;
        (displayMin, displayMax) = ColorScale.GetDisplayRange();
        // With the heatmap shown, bars go above the series so they draw over it; otherwise they go
        // below. The bars fade below the DOI only without the heatmap, where no mask is drawn. The
        // fade amount is one minus the effective visibility: a setting of 0.5 gives visibility of
        // about 0.167 and a fade of about 0.833.
        style = new BarStyle(
            BarWidth,
            VerticalMode,
            DisplayMode,
            ColorScale.CurrentPalette,
            ColorScale.DisplayUnit,
            displayMin,
            displayMax,
            DisplayMode.HasFlag(ModelDisplayMode.Interpolated) ? AnnotationLayer.AboveSeries : AnnotationLayer.BelowSeries,
            FadeBelowDoi: !DisplayMode.HasFlag(ModelDisplayMode.Interpolated),
            DoiFadeColor: OxyColors.White,
            DoiFadeAmount: 1.0 - EffectiveDoiVisibility(DoiBelowOpacity));
        return true;
    }

    /// <summary>
    /// Synchronous rebuild-path version. Builds cells from the current station list without
    /// cancellation and commits them to the current PlotModel.
    /// </summary>
    private void AddBarAnnotations()
    {
        if (_stationPlotModels.Count == 0 || !TryHoistBarStyle(out var style)) return;
        var built = BuildBarCells(_stationPlotModels, style, System.Threading.CancellationToken.None);
        if (built is null) return;
        CommitBarCells(built.Value);
    }

    private async Task AddBarAnnotationsAsync(
        IReadOnlyList<StationPlotModel> stations, bool offload, System.Threading.CancellationToken token)
    {
        // The style snapshot is taken on the caller's thread before any offload; only
        // BuildBarCells runs on the worker.
        if (stations.Count == 0 || !TryHoistBarStyle(out var style)) return;
        var built = await ComputeAsync(() => BuildBarCells(stations, style, token), offload, token);
        if (built is null || token.IsCancellationRequested) return;
        CommitBarCells(built.Value);
    }

    /// <summary>
    /// Adds the rectangles to the current PlotModel and replaces the overlap cell list under the
    /// lock, so the next overlap pass widens the new rectangles.
    /// </summary>
    private void CommitBarCells(
        (List<RectangleAnnotation> Rects, List<LayerCell> Cells) built)
    {
        foreach (var rect in built.Rects)
            PlotModel.Annotations.Add(rect);

        lock (_layerCellsLock)
        {
            _layerCells = built.Cells;
        }
    }

    /// <summary>
    /// Thin POD bundle of the per-build styling options the worker thread
    /// needs from the VM. Captured at the start of every build, so settings
    /// changes during an in-flight build only take effect on the next build.
    /// </summary>
    private readonly record struct BarStyle(
        double BarWidth,
        ModelVerticalMode VerticalMode,
        ModelDisplayMode DisplayMode,
        OxyPalette Palette,
        ModelUnit Unit,
        double ColorMin, double ColorMax,
        AnnotationLayer Layer,
        bool FadeBelowDoi,
        OxyColor DoiFadeColor,
        double DoiFadeAmount);

    /// <summary>
    /// Computes layer cell rectangles for every station, off the UI thread:
    /// colour lookup, above/below-DOI split, bar-width or no-overlap x bounds.
    /// The assembled rects are added to <see cref="OxyPlot.PlotModel.Annotations"/>
    /// on the UI thread.
    /// </summary>
    // Cooperatively polls `token` between stations so a cancelled build aborts within one station's worth of work.
    private static (List<RectangleAnnotation> Rects, List<LayerCell> Cells)? BuildBarCells(
        IReadOnlyList<StationPlotModel> stations, BarStyle style, System.Threading.CancellationToken token)
    {
        // Stations sharing a profile position share one cell interval, split into equal sub-columns.
        var stationGroups = stations.GroupBy(s => s.ProfileCoordinate).OrderBy(g => g.Key).ToArray();
        // Group keys are distinct, so stations that share a position share one interval and the
        // bounds below never see a zero spacing.
        if (stationGroups.Length == 0) return null;
        var xOrig = stationGroups.Select(g => g.Key).ToArray();
        double[] xLeft;
        double[] xRight;
        // A positive BarWidth selects fixed-width cells centred on the stations. Zero or a
        // negative width makes cells meet at the midpoints between stations.
        if (style.BarWidth > 0)
        {(xLeft, xRight) = ComputeCellBoundsFixedWidth(xOrig, style.BarWidth);}
        else
        {(xLeft, xRight) = ComputeCellBoundsNoOverlap(xOrig);}

        // Caches colours by raw resistivity, so layers sharing a value reuse one palette lookup.
        // The cache lives only for this call.
        var colorCache = new Dictionary<double, OxyColor>();
        var rects = new List<RectangleAnnotation>();
        var layerCells = new List<LayerCell>();
        // Black outlines and partial transparency are used only when the mode is exactly Both,
        // that is, bars drawn over the heatmap.
        bool drawBoundingLines = style.DisplayMode == ModelDisplayMode.Both;
        for (int sgIdx = 0; sgIdx < stationGroups.Length; sgIdx++)
        {
            token.ThrowIfCancellationRequested();
            // Stations that share a position are ordered by DataFit, so the one with the lowest
            // value takes the leftmost sub-column.
            var stationsHere = stationGroups[sgIdx].OrderBy(s => s.DataFit).ToList();
            double cellL = xLeft[sgIdx];
            double cellR = xRight[sgIdx];
            double cellW = Math.Max(0.0, cellR - cellL);
            // A cell squeezed to zero or negative width by its neighbours is skipped, along with
            // all its stations.
            if (cellW <= 0) continue;

            // A cell edge that coincides with a neighbouring cell's edge gets the pixel overlap.
            bool hasLeftNeighbor = sgIdx > 0 && ApproximatelyEqual(cellL, xRight[sgIdx - 1]);
            bool hasRightNeighbor = sgIdx < stationGroups.Length - 1 && ApproximatelyEqual(cellR, xLeft[sgIdx + 1]);

            // One equal sub-column per station sharing this interval.
            int stationSubCount = Math.Max(1, stationsHere.Count);
            // Example: a cell 100..110 with two stations gives sub-columns 100..105 and 105..110.
            // The last sub-column ends exactly at cellR, so rounding leaves no gap.
            double stationSubWidth = cellW / stationSubCount;
            for (int stationSubIdx = 0; stationSubIdx < stationSubCount; stationSubIdx++)
            {
                var station = stationsHere[stationSubIdx];
                double subCellLeft = stationSubIdx == 0 ? cellL : cellL + stationSubIdx * stationSubWidth;
                double subCellRight = stationSubIdx == stationSubCount - 1 ? cellR : subCellLeft + stationSubWidth;
                // Layers stack downward from 0 in depth mode and from the station's Z in elevation
                // mode. This running value moves to each layer's far edge as the loop advances.
                double layerOriginsAt = style.VerticalMode == ModelVerticalMode.Depth ? 0 : station.ZCoordinate;

                // Keep only layers with positive resistivity and thickness.
                var layers = station.Layers
                    .Where(layerItem => layerItem.Resistivity > 0 && layerItem.Thickness > 0)
                    .ToList();

                // Depth-of-investigation cutoff for this station, in the same axis units as the layer boundaries.
                // Parts of layers beyond this cutoff are faded toward DoiFadeColor.
                double doiCutoffAxis = style.FadeBelowDoi && station.DOI > 0 && double.IsFinite(station.DOI)
                    ? (style.VerticalMode == ModelVerticalMode.Depth ? layerOriginsAt + station.DOI : layerOriginsAt - station.DOI)
                    : (style.VerticalMode == ModelVerticalMode.Depth ? double.PositiveInfinity : double.NegativeInfinity);

                // When fading is off or the station has no positive finite DOI, the cutoff sits at
                // infinity on the far side. Every layer then counts as lying wholly above it and
                // keeps its full colour.
                for (int layerIdx = 0; layerIdx < layers.Count; layerIdx++)
                {
                    var layerNode = layers[layerIdx];
                    double resistivity = layerNode.Resistivity;
                    double thickness = layerNode.Thickness;

                    bool isFirstSubCell = stationSubIdx == 0;
                    bool isLastSubCell = stationSubIdx == stationSubCount - 1;
                    // Edges between sub-columns always touch another sub-column. A cell's outer
                    // edges touch only when the cell meets a neighbouring cell. These flags decide
                    // which edges the overlap pass extends.
                    bool drawLeftEdge = stationSubIdx > 0 || (isFirstSubCell && hasLeftNeighbor);
                    bool drawRightEdge = stationSubIdx < stationSubCount - 1 || (isLastSubCell && hasRightNeighbor);

                    // Local helper that creates one rectangle and records its base bounds and edge
                    // flags for the overlap pass. partAbove and partBelow mark vertical edges
                    // shared with an adjacent slice or layer.
                    void Emit(double partMin, double partMax, OxyColor partFill, bool partAbove, bool partBelow)
                    {
                        // Outside Both mode the stroke is drawn in the fill colour at 1 px.
                        OxyColor strokedFill = drawBoundingLines ? OxyColor.FromAColor(BothViewBarAlpha, partFill) : partFill;
                        var annotation = new RectangleAnnotation
                        {
                            MinimumX = subCellLeft,
                            MaximumX = subCellRight,
                            MinimumY = partMin,
                            MaximumY = partMax,
                            Fill = strokedFill,
                            Stroke = drawBoundingLines ? OxyColors.Black : partFill,
                            StrokeThickness = drawBoundingLines ? 0.5 : 1,
                            Layer = style.Layer,
                            ClipByXAxis = true,
                            ClipByYAxis = true,
                            XAxisKey = ModelXAxisKey,
                            YAxisKey = ModelYAxisKey,
                        };
                        rects.Add(annotation);
                        layerCells.Add(new LayerCell(
                            annotation,
                            baseLeft: subCellLeft,
                            baseRight: subCellRight,
                            baseBottom: partMin,
                            baseTop: partMax,
                            hasLeft: drawLeftEdge,
                            hasRight: drawRightEdge,
                            hasAbove: partAbove,
                            hasBelow: partBelow));
                    }

                    // The first kept layer has no layer above and the last has none below, so
                    // those outer vertical edges are not extended.
                    bool hasAbove = layerIdx > 0;
                    bool hasBelow = layerIdx < layers.Count - 1;
                    double nextLayerEdge = style.VerticalMode == ModelVerticalMode.Depth
                        ? layerOriginsAt + thickness
                        : layerOriginsAt - thickness;

                    // min/max sorted because the layer edges run in opposite directions in depth and elevation mode.
                    double cellBottom = Math.Min(layerOriginsAt, nextLayerEdge);
                    double cellTop = Math.Max(layerOriginsAt, nextLayerEdge);
                    layerOriginsAt = nextLayerEdge;
                    // A layer whose two edges compare equal produces no rectangle. layerOriginsAt
                    // has already advanced, so the following layers keep their positions.
                    if (cellTop <= cellBottom) continue; // skip degenerate layer base.

                    if (!colorCache.TryGetValue(resistivity, out var color))
                    {
                        double displayValue = ModelUnitConversion.ToDisplay(resistivity, style.Unit);
                        color = ColorFromLogPalette(style.Palette, displayValue, style.ColorMin, style.ColorMax);
                        colorCache[resistivity] = color;
                    }

                    // Three cases in axis terms, shown for depth mode with the cutoff at 35. A
                    // layer 10..30 lies wholly above and keeps its colour. A layer 40..60 lies
                    // wholly below and is faded. A layer 20..50 is split into 20..35 in full
                    // colour and 35..50 faded, with the split edge marked as shared on both
                    // slices.
                    if (style.VerticalMode == ModelVerticalMode.Depth ? cellTop <= doiCutoffAxis : cellBottom >= doiCutoffAxis)
                    {
                        // Whole layer above cutoff: full alpha.
                        Emit(cellBottom, cellTop, color, hasAbove, hasBelow);
                    }
                    else if (style.VerticalMode == ModelVerticalMode.Depth ? cellBottom >= doiCutoffAxis : cellTop <= doiCutoffAxis)
                    {
                        // Whole layer below DOI: fade the fill toward doiFadeColor.
                        Emit(cellBottom, cellTop, Fade(color, style), hasAbove, hasBelow);
                    }
                    else if (style.VerticalMode == ModelVerticalMode.Depth)
                    {
                        // DOI splits this layer. Above the cutoff is the shallower slice.
                        Emit(cellBottom, doiCutoffAxis, color, hasAbove, true);
                        Emit(doiCutoffAxis, cellTop, Fade(color, style), true, hasBelow);
                    }
                    else
                    {
                        // Elevation mode: the slice above the cutoff keeps full colour.
                        Emit(doiCutoffAxis, cellTop, color, hasAbove, true);
                        Emit(cellBottom, doiCutoffAxis, Fade(color, style), true, hasBelow);
                    }
                }

            }
        }
        return (rects, layerCells);
    }

    /// <summary>
    /// Blends each RGB channel linearly toward the fade colour and drops the original alpha. With
    /// amount 0.833 toward white, a channel of 0 becomes 212 and 255 stays 255.
    /// </summary>
    private static OxyColor Fade(OxyColor color, BarStyle style)
    {
        double amt = Math.Clamp(style.DoiFadeAmount, 0.0, 1.0);
        var fadeColor = style.DoiFadeColor;
        return OxyColor.FromRgb(
            (byte)Math.Round(color.R + (fadeColor.R - color.R) * amt),
            (byte)Math.Round(color.G + (fadeColor.G - color.G) * amt),
            (byte)Math.Round(color.B + (fadeColor.B - color.B) * amt));
    }

    // "No overlap" mode: adjacent station cells share a midpoint boundary.
    // Outer edges are extended by half the local station spacing.
    private static (double[] Left, double[] Right) ComputeCellBoundsNoOverlap(double[] xIn)
    {
        // Example: stations at 0, 10 and 30 give cells -5..5, 5..20 and 20..40. A single station
        // gets a cell one unit wide, centred on it. The bounds follow sorted order, and
        // BuildBarCells passes sorted keys, so indices line up with its groups.
        var sorted = xIn.OrderBy(v => v).ToArray();
        int stationCount = sorted.Length;
        var left = new double[stationCount];
        var right = new double[stationCount];

        if (stationCount == 1)
        {
            left[0] = sorted[0] - 0.5;
            right[0] = sorted[0] + 0.5;
            return (left, right);
        }

        for (int i = 0; i < stationCount; i++)
        {
            if (i == 0)
            {
                double dx = sorted[1] - sorted[0];
                left[i]  = sorted[0] - dx / 2;
                right[i] = (sorted[0] + sorted[1]) / 2;
            }
            else if (i == stationCount - 1)
            {
                double dx = sorted[stationCount - 1] - sorted[stationCount - 2];
                left[i]  = (sorted[stationCount - 2] + sorted[stationCount - 1]) / 2;
                right[i] = sorted[stationCount - 1] + dx / 2;
            }
            else
            {
                left[i]  = (sorted[i - 1] + sorted[i]) / 2;
                right[i] = (sorted[i] + sorted[i + 1]) / 2;
            }
        }

        return (left, right);
    }

    // Fixed-width mode: each cell is BarWidth wide, centred on its station,
    // then the widths are pulled back where neighbors would overlap.
    private static (double[] Left, double[] Right) ComputeCellBoundsFixedWidth(double[] centers, double barWidth)
    {
        // Example with width 16 and centres 0, 10, 30: the initial cells are -8..8, 2..18 and
        // 22..38. The first pair is 10 apart, so each side gives up 3 and they meet at 5. The
        // second pair is 20 apart and left alone. The outer edges then become -2.5 and 34. A
        // single station keeps the full width.
        int stationCount = centers.Length;
        var left = new double[stationCount];
        var right = new double[stationCount];

        for (int i = 0; i < stationCount; i++)
        {
            left[i]  = centers[i] - barWidth / 2;
            right[i] = centers[i] + barWidth / 2;
        }

        // Pull neighbors back when their fixed widths would collide.
        if (stationCount > 1)
        {
            for (int i = 0; i < stationCount - 1; i++)
            {
                double dx = centers[i + 1] - centers[i];
                if (dx < barWidth)
                {
                    double overlap = (barWidth - dx) / 2;
                    right[i]   -= overlap;
                    left[i + 1] += overlap;
                }
            }

            // Outermost edges extend by half of the inner half-width.
            left[0]                  = centers[0]             - (right[0]               - centers[0]) / 2;
            right[stationCount - 1]  = centers[stationCount - 1] + (centers[stationCount - 1] - left[stationCount - 1]) / 2;
        }

        return (left, right);
    }

    /// <summary>
    /// Places the value on a log scale between min and max and picks the nearest palette entry,
    /// clamping outside the range. Min 1, max 1000, value 10 and 256 colours give normalized 1/3
    /// and index (int)(85 + 0.5) = 85. Non-positive inputs, min not below max, or a NaN result fall
    /// back to the first colour.
    /// </summary>
    internal static OxyColor ColorFromLogPalette(OxyPalette palette, double value, double min, double max)
    {
        if (!(value > 0) || !(min > 0) || !(max > 0) || min >= max)
        {
            return palette.Colors[0];
        }

        var logMin = Math.Log10(min);
        var logMax = Math.Log10(max);
        var normalized = (Math.Log10(value) - logMin) / (logMax - logMin);
        if (double.IsNaN(normalized)) return palette.Colors[0];
        normalized = Math.Clamp(normalized, 0.0, 1.0);
        var index = (int)(normalized * (palette.Colors.Count - 1) + 0.5);
        return palette.Colors[index];
    }

    /// <summary>Maps a raw resistivity to a palette color via the step of the given ascending levels it falls in.</summary>
    internal static OxyColor ColorFromDiscreteLevels(OxyPalette palette, double value,
        double[] levels)
    {
        // Walks up while the value is above the next level, so the step is the last level the
        // value exceeds, and the steps are spread over the palette. Levels 1, 10, 100 with value
        // 50 and 256 colours give step 1 and index (int)(0.5 × 255 + 0.5) = 128. A value of 10 or
        // less stays at step 0.
        if (!(value > 0) || levels is null || levels.Length == 0) return palette.Colors[0];

        // The Log10 of the levels is cached and recomputed when a different levels array is passed.
        if (s_cachedLogLevels is null || s_cachedLogLevels.Length != levels.Length
            || !ReferenceEquals(s_cachedLevelsSource, levels))
        {
            var logLevels = new double[levels.Length];
            for (int i = 0; i < levels.Length; i++) logLevels[i] = Math.Log10(levels[i]);
            s_cachedLogLevels = logLevels;
            s_cachedLevelsSource = levels;
        }

        var cachedLogLevels = s_cachedLogLevels;
        double logVal = Math.Log10(value);
        int nearest = 0;
        while (nearest < cachedLogLevels.Length - 1 && logVal > cachedLogLevels[nearest + 1]) nearest++;
        int idx = (int)((double)nearest / (double)(cachedLogLevels.Length - 1) * (palette.Colors.Count - 1) + 0.5);
        idx = Math.Clamp(idx, 0, palette.Colors.Count - 1);
        return palette.Colors[idx];
    }

    private static double[]? s_cachedLogLevels;
    private static double[]? s_cachedLevelsSource;

    // Visibility reached at a setting of 0.1; visibility falls off exponentially toward lower settings, 0 hides and 1 is fully visible.
    private const double MinDoiVisibility = 0.04;

    /// <summary>
    /// Worked values: a setting of 0.1 gives 0.04, 0.5 gives about 0.167, and 0.05 gives about
    /// 0.034. Settings outside 0..1 are clamped first.
    /// </summary>
    private static double EffectiveDoiVisibility(double setting)
    {
        double s = Math.Clamp(setting, 0.0, 1.0);
        if (s <= 0.0) return 0.0;
        if (s >= 1.0) return 1.0;
        return Math.Pow(MinDoiVisibility, (1.0 - s) / 0.9);
    }

    /// <summary>
    /// Alpha is the inverse of the visibility. Visibility 0.167 gives alpha round(0.833 × 255) =
    /// 212, so the background-coloured mask almost hides the heatmap below the DOI. Visibility 1
    /// gives a transparent mask.
    /// </summary>
    private static OxyColor CreateDoiMaskColor(double modelOpacity, OxyColor baseColor)
    {
        var alpha = (byte)Math.Clamp((int)Math.Round((1.0 - Math.Clamp(modelOpacity, 0.0, 1.0)) * 255.0), 0, 255);
        return OxyColor.FromAColor(alpha, baseColor);
    }

    /// <summary>Draws the per-station data-fit curve as a solid line with an outline on the separate 0..6 data-fit axis; a single station gets a point marker instead.</summary>
    private void AddDataFitLineAnnotation()
    {
        // Stations with a non-finite data fit are skipped, and the rest are ordered by position so
        // the line does not double back. In each pair the thicker outline is added first, with the
        // coloured line after it.
        var modelPoints = _stationPlotModels
            .Where(st => !double.IsNaN(st.DataFit) && !double.IsInfinity(st.DataFit))
            .OrderBy(st => st.ProfileCoordinate)
            .ToList();
        if (modelPoints.Count == 0) return;

        var outlineColor = _oxyResourceResolver.GetBrushColor("Plot.Model.DataFit");
        var lineOutlineColor = _oxyResourceResolver.GetBrushColor("Plot.Model.OverlayOutline");

        // A single station cannot form a line, so it gets two stacked circles instead: a larger
        // one in the outline colour and a smaller one in the data-fit colour.
        if (modelPoints.Count == 1)
        {
            var model = modelPoints[0];
            PlotModel.Annotations.Add(new PointAnnotation
            {
                X = model.ProfileCoordinate,
                Y = model.DataFit,
                Shape = MarkerType.Circle,
                Size = 8,
                Fill = lineOutlineColor,
                Stroke = lineOutlineColor,
                StrokeThickness = 1,
                Layer = AnnotationLayer.AboveSeries,
                YAxisKey = DatafitYAxisKey,
                Tag = "DataFitOutlineAnnotation"
            });
            PlotModel.Annotations.Add(new PointAnnotation
            {
                X = model.ProfileCoordinate,
                Y = model.DataFit,
                Shape = MarkerType.Circle,
                Size = 5.5,
                Fill = outlineColor,
                Stroke = outlineColor,
                StrokeThickness = 1,
                Layer = AnnotationLayer.AboveSeries,
                YAxisKey = DatafitYAxisKey,
                Tag = "DataFitAnnotation"
            });
            return;
        }

        var outline = new PolylineAnnotation
        {
            Color = lineOutlineColor,
            LineStyle = LineStyle.Solid,
            StrokeThickness = 4.5,
            Layer = AnnotationLayer.AboveSeries,
            YAxisKey = DatafitYAxisKey,
            Tag = "DataFitOutlineAnnotation"
        };
        var marker = new PolylineAnnotation
        {
            Color = outlineColor,
            LineStyle = LineStyle.Solid,
            StrokeThickness = 2.25,
            Layer = AnnotationLayer.AboveSeries,
            YAxisKey = DatafitYAxisKey,
            Tag = "DataFitAnnotation"
        };
        foreach (var model in modelPoints)
        {
            var point = new DataPoint(model.ProfileCoordinate, model.DataFit);
            outline.Points.Add(point);
            marker.Points.Add(point);
        }

        PlotModel.Annotations.Add(outline);
        PlotModel.Annotations.Add(marker);
    }

    /// <summary>
    /// DOI line position per station: the DOI below 0 in depth mode, or the DOI below the station's
    /// Z in elevation mode, so Z 100 with DOI 40 gives 60. Stations without a positive finite DOI
    /// are left out, and the line joins straight across them.
    /// </summary>
    private List<DataPoint> BuildDoiLinePoints()
    {
        return _stationPlotModels.Where(st => st.DOI > 0 && double.IsFinite(st.DOI))
            .OrderBy(st => st.ProfileCoordinate)
            .Select(st =>
            {
                double midPoint = VerticalMode == ModelVerticalMode.Depth ? 0 : st.ZCoordinate;
                return new DataPoint(st.ProfileCoordinate,
                    VerticalMode == ModelVerticalMode.Depth ? midPoint + st.DOI : midPoint - st.DOI);
            })
            .ToList();
    }

    /// <summary>
    /// Uses the same outline-then-colour pair of polylines as the data-fit curve, but on the model
    /// Y axis.
    /// </summary>
    private void AddDoiLineAnnotation()
    {
        var linePoints = BuildDoiLinePoints();
        if (linePoints.Count == 0) return;

        // Theme-aware DOI line: colored line over a contrasting outline.
        var lineColor         = _oxyResourceResolver.GetBrushColor("Plot.Model.Doi");
        var lineOutlineColor  = _oxyResourceResolver.GetBrushColor("Plot.Model.OverlayOutline");

        var doiLineOutline = new PolylineAnnotation
        {
            Color = lineOutlineColor,
            LineStyle = LineStyle.Solid,
            StrokeThickness = 4.5,
            Layer = AnnotationLayer.AboveSeries,
            YAxisKey = ModelYAxisKey,
            Tag = "DOIOutlineAnnotation"
        };
        var doiLineMarker = new PolylineAnnotation
        {
            Color = lineColor,
            LineStyle = LineStyle.Solid,
            StrokeThickness = 2.25,
            Layer = AnnotationLayer.AboveSeries,
            YAxisKey = ModelYAxisKey,
            Tag = "DOIAnnotation"
        };
        foreach (var point in linePoints)
        {
            doiLineOutline.Points.Add(point);
            doiLineMarker.Points.Add(point);
        }

        PlotModel.Annotations.Add(doiLineOutline);
        PlotModel.Annotations.Add(doiLineMarker);
    }

    private static double QuantizeLogValue(double logValue, double[] logLevels)
    {
        if (logLevels.Length == 0) return logValue;
        int target = 0;
        while (target < logLevels.Length - 1 && logValue > logLevels[target + 1]) target++;
        return logLevels[Math.Clamp(target, 0, logLevels.Length - 1)];
    }


    /// <summary>Semi-transparent polygon in the plot background color covering everything beyond the DOI line, drawn over the heatmap.</summary>
    private void AddDoiMask()
    {
        // The polygon runs along the DOI line, continues flat to one full X span beyond each side,
        // then closes far below the vertical range. Its colour is the plot background with alpha
        // set from the DOI visibility.
        var maskPoints = BuildDoiLinePoints();
        if (maskPoints.Count == 0) return;

        var (minY, maxY) = ComputeVerticalRange(_stationPlotModels, VerticalMode == ModelVerticalMode.Depth);

        // Extend the mask one full x-range beyond each end so panning doesn't reveal an uncovered strip.
        var xAxisSpan = Math.Max(1e-6, XAbsMax - XAbsMin);
        // Example: XAbsMin 88 and XAbsMax 512 give a span of 424 and extension points at -336 and
        // 936.
        var masterLeftExtend = XAbsMin - xAxisSpan;
        var masterRightExtend = XAbsMax + xAxisSpan;

        var firstDOIPoint = maskPoints.First();
        var lastDOIPoint = maskPoints.Last();
        maskPoints.Insert(0, new DataPoint(masterLeftExtend, firstDOIPoint.Y));
        maskPoints.Add(new DataPoint(masterRightExtend, lastDOIPoint.Y));

        var maskAnn = new PolygonAnnotation
        {
            Fill = CreateDoiMaskColor(EffectiveDoiVisibility(DoiBelowOpacity),
                PlotModel.Background),
            Stroke = OxyColors.Transparent,
            Layer = AnnotationLayer.AboveSeries,
            XAxisKey = ModelXAxisKey,
            YAxisKey = ModelYAxisKey,
            Tag = "DOIMaskAnnotation"
        };
        // Points are sorted by X before the two closing corners are appended, so the outline runs
        // left to right along the DOI and back along the bottom.
        foreach (var point in maskPoints.OrderBy(p => p.X)) maskAnn.Points.Add(point);

        // Close the polygon well beyond the bottom of the vertical range.
        var bottomCloseY = VerticalMode == ModelVerticalMode.Depth
            ? maxY + (maxY - minY) + 100
            : minY - (maxY - minY) - 100;
        // The closing level lies one full range plus 100 beyond the far end. A depth range of
        // 0..75 closes at 75 + 75 + 100 = 250, so zooming out does not expose the polygon's edge.
        maskAnn.Points.Add(new DataPoint(masterRightExtend, bottomCloseY));
        maskAnn.Points.Add(new DataPoint(masterLeftExtend, bottomCloseY));

        PlotModel.Annotations.Add(maskAnn);
    }

    // Resolves an OxyColor from an application resource (brush or color), falling back to the given color when the resource is missing.
    private static OxyColor GetOxyColorResource(Avalonia.Application app, string key, OxyColor fallback)
    {
        if (Avalonia.Controls.ResourceNodeExtensions.TryFindResource(app, key, out var rv))
        {
            if (rv is Avalonia.Media.ISolidColorBrush brush)
                return OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
            if (rv is Avalonia.Media.Color c)
                return OxyColor.FromArgb(c.A, c.R, c.G, c.B);
        }
        return fallback;
    }
    /// <summary>
    /// Single-position path: clears the multi-selection, stores the X and redraws at once. A null X
    /// removes the marker.
    /// </summary>
    public void ShowSelectionMarkerAt(double? axisX)
    {
        _selectionMarkerModelIds.Clear();
        _selectionMarkerX = axisX;
        RefreshSelectionMarker();
    }

    /// <summary>Multi-selection path: draws one <see cref="PointAnnotation"/> per selected model, at the same y-center rule single-selection uses. Mutually exclusive with <see cref="ShowSelectionMarkerAt"/>.</summary>
    public void ShowSelectionMarkersForModels(System.Collections.Generic.IEnumerable<long> modelIds)
    {
        _selectionMarkerX = null;
        _selectionMarkerModelIds.Clear();
        foreach (var id in modelIds) _selectionMarkerModelIds.Add(id);
        RefreshSelectionMarker();
    }

    public void ClearSelectionMarker()
    {
        _selectionMarkerX = null;
        _selectionMarkerModelIds.Clear();
        RefreshSelectionMarker();
    }

    /// <summary>Hooks the selection-marker refresh onto the given Y-axis's <see cref="Axis.AxisChanged"/> so the marker follows viewport changes.</summary>
    internal void AttachSelectionMarkerToAxis(Axis? yAxis)
    {
        // The handler delegate is created once and reused, so the same instance can be
        // unsubscribed from the previous axis. Attaching the axis already held does nothing.
        if (ReferenceEquals(_markerAxis, yAxis)) return;
        if (_markerAxis is not null && _markerAxisChangedHandler is not null)
            _markerAxis.AxisChanged -= _markerAxisChangedHandler;
        _markerAxis = yAxis;
        if (yAxis is null) return;
        _markerAxisChangedHandler ??= (_, _) => RefreshSelectionMarkerForRangeChange();
        yAxis.AxisChanged += _markerAxisChangedHandler;
    }

    private void RefreshSelectionMarkerForRangeChange()
    {
        // Only re-run when there's something to redraw - the handler fires on every viewport change.
        if (_selectionMarkerX is not null || _selectionMarkerModelIds.Count > 0)
            RefreshSelectionMarker(invalidate: false);
    }

    /// <summary>(Re)draws the selection-marker annotations from the current <see cref="_selectionMarkerModelIds"/>/<see cref="_selectionMarkerX"/> state against the current station list and axis range, removing any previous copies.</summary>
    /// <param name="invalidate">True issues an explicit <see cref="PlotModel.InvalidatePlot"/> so the marker shows up immediately. False when already inside an update (axis change or rebuild), where the annotation change is picked up by the next render pass.</param>
    private void RefreshSelectionMarker(bool invalidate = true)
    {
        var model = PlotModel;
        if (model is null) return;

        // Iterates backwards so RemoveAt does not shift annotations that are still to be checked.
        for (int i = model.Annotations.Count - 1; i >= 0; i--)
            if (model.Annotations[i].Tag as string == SelectionMarkerTag)
                model.Annotations.RemoveAt(i);

        var thickness = _oxyResourceResolver.GetThickness(SelectionMarkerSizeKey);
        // Marker size is read from the Left component of a themed thickness resource.
        var markerSize = thickness.Left;
        var markerFillColor = _oxyResourceResolver.GetColor("Material.outline");

        // Both states are drawn here, although the public setters keep only one of them populated
        // at a time.
        if (_selectionMarkerX is double axisX && TryResolveSelectionMarkerCenter(axisX, out var centerX, out var centerY))
            AddSelectionMarker(model, centerX, centerY, markerSize, markerFillColor);
        foreach (var id in _selectionMarkerModelIds)
            if (TryResolveSelectionMarkerCenter(id, out var cx2, out var cy2))
                AddSelectionMarker(model, cx2, cy2, markerSize, markerFillColor);
        if (invalidate) model.InvalidatePlot(updateData: false);
    }

    private void AddSelectionMarker(PlotModel model, double x, double y, double size, OxyColor fill)
    {
        model.Annotations.Add(new PointAnnotation
        {
            X = x,
            Y = y,
            Shape = MarkerType.Square,
            Size = size,
            Fill = fill,
            Stroke = OxyColors.Transparent,
            StrokeThickness = 0,
            Layer = AnnotationLayer.AboveSeries,
            XAxisKey = ModelXAxisKey,
            YAxisKey = ModelYAxisKey,
            Tag = SelectionMarkerTag
        });
    }

    /// <summary>
    /// Snaps to the nearest station position; because the comparison is strict, the first station
    /// in list order wins a tie. The marker sits in the middle of the visible vertical range, and
    /// RefreshSelectionMarkerForRangeChange moves it whenever that range changes, so it stays in
    /// view while the Y axis pans.
    /// </summary>
    private bool TryResolveSelectionMarkerCenter(double axisX, out double centerX, out double centerY)
    {
        centerX = 0;
        centerY = 0;
        if (_stationPlotModels.Count == 0 || !double.IsFinite(axisX))
        {
            return false;
        }

        // Snap the requested axis X to the nearest station.
        StationPlotModel? nearest = null;
        double bestDelta = double.MaxValue;
        foreach (var model in _stationPlotModels)
        {
            var delta = Math.Abs(model.ProfileCoordinate - axisX);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                nearest = model;
            }
        }
        if (nearest is null) return false;

        var (visMin, visMax) = VisibleVerticalRange();
        centerX = nearest.ProfileCoordinate; // x value of target point to attach marker to
        centerY = (visMin + visMax) / 2;    // y value of target point to attach marker to
        return double.IsFinite(centerX) && double.IsFinite(centerY);
    }

    /// <summary>
    /// A selected id missing from the current station list draws no marker. With duplicate ids the
    /// first matching station is used.
    /// </summary>
    private bool TryResolveSelectionMarkerCenter(long modelId, out double centerX, out double centerY)
    {
        centerX = 0;
        centerY = 0;
        var station = _stationPlotModels.FirstOrDefault(s => s.ModelId == modelId);
        if (station is null) return false;

        var (visMin, visMax) = VisibleVerticalRange();
        centerX = station.ProfileCoordinate;
        centerY = (visMin + visMax) / 2;
        return double.IsFinite(centerX) && double.IsFinite(centerY);
    }

    /// <summary>The Depth/Elevation Y band to center the marker on. Prefers the model's own live axis when it's been built; otherwise falls back to ComputeVerticalRange (same math the axis build uses).</summary>
    private (double min, double max) VisibleVerticalRange()
    {
        var axis = PlotModel?.Axes.FirstOrDefault(a => a.Key == ModelYAxisKey);
        // The live axis range is used only when both ends are finite and increasing; otherwise the
        // computed range stands in.
        if (axis is not null && double.IsFinite(axis.ActualMinimum) && double.IsFinite(axis.ActualMaximum) && axis.ActualMaximum > axis.ActualMinimum)
            return (axis.ActualMinimum, axis.ActualMaximum);

        return ComputeVerticalRange(_stationPlotModels, VerticalMode == ModelVerticalMode.Depth);
    }

    /// <summary>Restores the whole-model view: X axis to XAbsMin/XAbsMax, left Y axis to the pinned limits where set and the computed vertical range otherwise, right Y axis to its pinned limits or 0..6.</summary>
    public void ResetViewport()
    {
        // A pinned left end here pairs with the computed other end. An invalid left or right pair
        // leaves that axis as it is, without the 0..6 fallback that ApplyCustomYAxisLimits uses
        // for the right axis.
        if (!HasPlotData || _stationPlotModels.Count == 0) return;
        var xAxis = XAxis;
        if (xAxis is not null && double.IsFinite(XAbsMin) && double.IsFinite(XAbsMax) && XAbsMax > XAbsMin)
            xAxis.Zoom(XAbsMin, XAbsMax);
        var (autoYMin, autoYMax) = ComputeVerticalRange(_stationPlotModels, VerticalMode == ModelVerticalMode.Depth);
        double yMin = LeftYAxisMin ?? autoYMin;
        double yMax = LeftYAxisMax ?? autoYMax;
        if (yMax > yMin && YLeftAxis is not null) YLeftAxis.Zoom(yMin, yMax);
        double rightMin = RightYAxisMin ?? 0.0;
        double rightMax = RightYAxisMax ?? 6.0;
        if (rightMax > rightMin && YRightAxis is not null)
        {
            YRightAxis.Minimum = rightMin;
            YRightAxis.Maximum = rightMax;
            YRightAxis.Zoom(rightMin, rightMax);
        }
        PlotModel.InvalidatePlot(updateData: false);
    }

    /// <summary>
    /// Each overlay or opacity setting change redraws unless autonomous rebuilds are suppressed.
    /// </summary>
    partial void OnShowDoiLineChanged(bool value) => MaybeRebuild();
    partial void OnShowDataFitLineChanged(bool value) => MaybeRebuild();
    partial void OnDoiBelowOpacityChanged(double value) => MaybeRebuild();
    /// <summary>
    /// The checkbox properties derive from DisplayMode, so they are notified here on every mode
    /// change, including changes made through the radio-style setters.
    /// </summary>
    partial void OnDisplayModeChanged(ModelDisplayMode oldValue, ModelDisplayMode newValue)
    {
        OnPropertyChanged(nameof(IsBar1DVisible));
        OnPropertyChanged(nameof(IsInterpolatedVisible));
        MaybeRebuild();
    }

    /// <summary>
    /// Notifies IsElevation and updates the title text before any redraw.
    /// </summary>
    partial void OnVerticalModeChanged(ModelVerticalMode oldValue, ModelVerticalMode newValue)
    {
        OnPropertyChanged(nameof(IsElevation));
        ModelTitle = GetModelTitle(newValue);
        MaybeRebuild();
    }

    partial void OnShowColorBarChanged(bool value) => MaybeRebuild();
    /// <summary>Rebuilds with the new <see cref="BarWidth"/>; a width &gt; 0 selects fixed-width cells, otherwise cell bounds are derived from station positions in <see cref="ComputeCellBoundsNoOverlap"/>.</summary>
    partial void OnBarWidthChanged(double value) => MaybeRebuild();

    /// <summary>
    /// A station's position along the profile together with its two planar coordinates, as returned
    /// by GetGPSPositions.
    /// </summary>
    public readonly record struct GpsSample(double ProfileCoordinate, double UtmX, double UtmY);

    /// <summary>Per-station node profile for the heatmap: one node at the top, one at each layer's mid-point and one at the model bottom, with the display value of each layer.</summary>
    internal sealed class StationNodes
    {
        public double[] Elevation = Array.Empty<double>();
        public double[] Value = Array.Empty<double>();

        /// <summary>
        /// Example in elevation mode: Z 100 with layers of 20 m and 30 m gives elevations 100, 90,
        /// 65, 50 and values v1, v1, v2, v2. Each v is the layer's log10 resistivity converted by
        /// Log10ToDisplay. The top and bottom nodes copy the nearest layer's value, so the column
        /// stays flat out to its ends. Infinite resistivity becomes NaN, which the grid treats as
        /// missing.
        /// </summary>
        public static StationNodes From(StationPlotModel model, bool useDepth, ModelUnit unit = ModelUnit.Resistivity)
        {
            var layers = model.Layers.Where(l => l.Resistivity > 0 && l.Thickness > 0).ToList();
            // A station without usable layers gets empty arrays, which ComputeHeatmapGrid checks
            // by length.
            if (layers.Count == 0) return new StationNodes();

            double top = useDepth ? 0.0 : model.ZCoordinate;
            var elevation = new double[layers.Count + 2];
            var value = new double[layers.Count + 2];
            elevation[0] = top;
            double cumulative = 0.0;
            for (int k = 0; k < layers.Count; k++)
            {
                double mid = cumulative + layers[k].Thickness / 2;
                elevation[k + 1] = useDepth ? top + mid : top - mid;
                cumulative += layers[k].Thickness;
                double resistivity = layers[k].Resistivity;
                value[k + 1] = double.IsPositiveInfinity(resistivity)
                    ? double.NaN
                    : ModelUnitConversion.Log10ToDisplay(Math.Log10(resistivity), unit);
            }
            elevation[^1] = useDepth ? top + cumulative : top - cumulative;
            value[0] = value[1];
            value[^1] = value[^2];
            return new StationNodes { Elevation = elevation, Value = value };
        }
    }

    /// <summary>A bar cell rectangle with its base bounds and which edges touch a neighbouring cell.</summary>
    private sealed class LayerCell
    {
        public LayerCell(RectangleAnnotation rect, double baseLeft, double baseRight, double baseBottom, double baseTop,
            bool hasLeft, bool hasRight, bool hasAbove, bool hasBelow)
        {
            Rect = rect;
            BaseLeft = baseLeft;
            BaseRight = baseRight;
            BaseBottom = baseBottom;
            BaseTop = baseTop;
            HasLeft = hasLeft;
            HasRight = hasRight;
            HasAbove = hasAbove;
            HasBelow = hasBelow;
        }

        /// <summary>
        /// The annotation is held by reference, so overlap writes change the rectangle that is
        /// already in the plot.
        /// </summary>
        public RectangleAnnotation Rect { get; }
        public double BaseLeft { get; }
        public double BaseRight { get; }
        public double BaseBottom { get; }
        public double BaseTop { get; }
        public bool HasLeft { get; }
        public bool HasRight { get; }
        public bool HasAbove { get; }
        public bool HasBelow { get; }
    }
}
