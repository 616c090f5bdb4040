using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.DataPlot.Presentation.Components;
using TEMImage.Features.DataPlot.Presentation.MetaData;
using TEMImage.Features.DataPlot.Presentation.UI;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using DataPoint = OxyPlot.DataPoint;
using StackDataPoint = TEMImage.Features.DataPlot.Domain.Entities.DataPoint;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Features.DataPlot.Presentation.ViewModels;

/// <summary>
/// One pane of the data plot: the gates of one source and moment drawn as one line per gate along
/// the profile (or GPS time), with the point selection, the linked cursor and the pane's Y limits.
/// </summary>
public partial class DataPlotDisplayViewModel : ObservableObject, IDisposable
{
    private const double YPadFactor = 1.5;

    private readonly IDispatcher _dispatcher;
    private readonly ILogger<DataPlotDisplayViewModel> _logger;
    private readonly IDialogService _dialogService;
    private readonly IManageDataPlotYAxisBoundsUseCase _yAxisBounds;

    /// <summary>Every drawn point with its screen-independent coordinates, for hit tests.</summary>
    private readonly List<(DataPoint Point, PlotPointMetadata Meta)> _plotted = new();
    private readonly List<PlotPointMetadata> _selected = new();
    private readonly ScatterSeries _selectionSeries = new() { MarkerType = MarkerType.Circle, MarkerSize = 5, MarkerFill = OxyColors.Gold, MarkerStroke = OxyColors.Black, MarkerStrokeThickness = 1 };
    private readonly ScatterSeries _filteredSeries = new() { MarkerType = MarkerType.Cross, MarkerSize = 3, MarkerStroke = OxyColors.Gray, MarkerStrokeThickness = 1 };
    private IReadOnlyList<Gate> _gates = Array.Empty<Gate>();
    private DataPlotBoundsState _boundsState = DataPlotBoundsState.Empty;
    private bool _rebuildPending;

    public DataPlotDisplayViewModel(
        SourceType source,
        IDispatcher dispatcher,
        ILogger<DataPlotDisplayViewModel> logger,
        IDialogService dialogService,
        IManageDataPlotYAxisBoundsUseCase yAxisBounds)
    {
        _displaySource = source;
        _dispatcher = dispatcher;
        _logger = logger;
        _dialogService = dialogService;
        _yAxisBounds = yAxisBounds;

        // The left button belongs to the point selection, the middle one pans and the wheel zooms.
        var controller = new PlotController();
        controller.UnbindMouseDown(OxyMouseButton.Left);
        controller.UnbindMouseDown(OxyMouseButton.Right);
        controller.UnbindMouseDown(OxyMouseButton.Middle);
        controller.BindMouseDown(OxyMouseButton.Middle, PlotCommands.PanAt);
        Controller = controller;

        ToggleSourceCommand = new RelayCommand(() => SwitchSourceRequested?.Invoke(this, DisplaySource == SourceType.RawStack ? SourceType.StationStack : SourceType.RawStack));
        ToggleMomentCommand = new RelayCommand(() => SwitchMomentRequested?.Invoke(this, Moment == MomentType.Low ? MomentType.High : MomentType.Low));
        ToggleLogScaleCommand = new RelayCommand(() => { UseLogScale = !UseLogScale; Rebuild(); });
        TogglePointsErrorBarsCommand = new RelayCommand(() => TogglePointsErrorBarsRequested?.Invoke(this, EventArgs.Empty));
        ResetViewCommand = new RelayCommand(() => ResetViewRequested?.Invoke(this, EventArgs.Empty));
        SetXAxisDistanceModeCommand = new RelayCommand(() => SetSharedXAxisModeRequested?.Invoke(this, XSharedAxisMode.ProfileCoordinate));
        SetXAxisTimeModeCommand = new RelayCommand(() => SetSharedXAxisModeRequested?.Invoke(this, XSharedAxisMode.GpsTimeStamp));
        SetRectangleSelectionModeCommand = new RelayCommand(() => SetSelectionModeRequested?.Invoke(this, DataSelectionMode.Rectangle));
        SetIntervalSelectionModeCommand = new RelayCommand(() => SetSelectionModeRequested?.Invoke(this, DataSelectionMode.Interval));
        CustomYAxisLimitsCommand = new AsyncRelayCommand(PromptCustomYAxisLimitsAsync);
        ResetYAxisToCalculatedBoundsCommand = new AsyncRelayCommand(() => ClearCustomYAxisBoundsAsync(invalidateVisualTree: true));

        DataPlotDesign.Default.ApplyAxesAndLayout(Plot, XAxisMode, UseLogScale, HideXAxis);
    }

    /// <summary>Tells the panes of one window apart for the cursor overlay.</summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString("N");

    public PlotModel Plot { get; } = new();

    public IPlotController Controller { get; }

    [ObservableProperty]
    private SourceType _displaySource;

    [ObservableProperty]
    private MomentType _moment = MomentType.Low;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsXAxisDistanceModeSelected), nameof(IsXAxisTimeModeSelected))]
    private XAxisMode _xAxisMode = XAxisMode.ProfileCoordinate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRectangleSelectionModeSelected), nameof(IsIntervalSelectionModeSelected))]
    private DataSelectionMode _selectionMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNoDataOverlay))]
    private string? _emptyMessage;

    [ObservableProperty]
    private bool _hasCustomYAxisBounds;

    public bool UseLogScale { get; set; } = true;
    public bool HideXAxis { get; set; }
    public bool ShowXAxisTitle { get; set; } = true;
    public bool SuppressPlotInvalidation { get; set; }

    public bool ShowErrorBars
    {
        get => _showErrorBars;
        set { _showErrorBars = value; ApplyPointStyle(); }
    }
    private bool _showErrorBars;

    public bool ShowDataPoints
    {
        get => _showDataPoints;
        set { _showDataPoints = value; ApplyPointStyle(); }
    }
    private bool _showDataPoints = true;

    public int ProjectId
    {
        get => _projectId;
        set
        {
            if (_projectId == value)
                return;
            _projectId = value;
            _ = LoadBoundsAsync();
        }
    }
    private int _projectId;

    public bool ShowNoDataOverlay => !string.IsNullOrWhiteSpace(EmptyMessage);
    public bool IsXAxisDistanceModeSelected => XAxisMode != XAxisMode.GpsTimestamp;
    public bool IsXAxisTimeModeSelected => XAxisMode == XAxisMode.GpsTimestamp;
    public bool IsRectangleSelectionModeSelected => SelectionMode == DataSelectionMode.Rectangle;
    public bool IsIntervalSelectionModeSelected => SelectionMode == DataSelectionMode.Interval;

    public double? CursorXPosition { get; private set; }
    public (double Min, double Max)? LastYAxisBounds { get; private set; }

    public DataPoint? LastSelectedPoint { get; private set; }
    public PlotPointMetadata? LastSelectedMetadata { get; private set; }
    public IReadOnlyList<DataPoint>? LastMultiSelectedPoints { get; private set; }
    public IReadOnlyList<bool>? LastMultiSelectedPointsDisabled { get; private set; }
    public (double Min, double Max)? LastMultiSelectionRange { get; private set; }

    public IAsyncRelayCommand? DisableSelectedCommand { get; set; }
    public IAsyncRelayCommand? EnableSelectedCommand { get; set; }
    public IAsyncRelayCommand? FlipSignCommand { get; set; }
    public IRelayCommand ToggleSourceCommand { get; }
    public IRelayCommand ToggleMomentCommand { get; }
    public IRelayCommand ToggleLogScaleCommand { get; }
    public IRelayCommand TogglePointsErrorBarsCommand { get; }
    public IRelayCommand ResetViewCommand { get; }
    public IRelayCommand SetXAxisDistanceModeCommand { get; }
    public IRelayCommand SetXAxisTimeModeCommand { get; }
    public IRelayCommand SetRectangleSelectionModeCommand { get; }
    public IRelayCommand SetIntervalSelectionModeCommand { get; }
    public IAsyncRelayCommand CustomYAxisLimitsCommand { get; }
    public IAsyncRelayCommand ResetYAxisToCalculatedBoundsCommand { get; }

    public event EventHandler? Rebuilt;
    public event EventHandler? ResetViewRequested;
    public event EventHandler? TogglePointsErrorBarsRequested;
    public event EventHandler<SourceType>? SwitchSourceRequested;
    public event EventHandler<MomentType>? SwitchMomentRequested;
    public event EventHandler<DataSelectionMode>? SetSelectionModeRequested;
    public event EventHandler<XSharedAxisMode>? SetSharedXAxisModeRequested;
    public event EventHandler<(double Min, double Max)>? YAxisBoundsChanged;

    /// <summary>A shift-drag selects the other way than the chosen mode.</summary>
    public bool SelectsByInterval(bool shiftPressed) => (SelectionMode == DataSelectionMode.Interval) != shiftPressed;

    public void SetGates(IReadOnlyList<Gate> gates, bool rebuild)
    {
        _gates = gates ?? Array.Empty<Gate>();
        if (rebuild)
            Rebuild();
        else
            _rebuildPending = true;
    }

    /// <summary>Redraws the pane, or only marks it while invalidation is suppressed.</summary>
    public void Rebuild()
    {
        if (SuppressPlotInvalidation)
        {
            _rebuildPending = true;
            return;
        }

        Build();
        Plot.InvalidatePlot(true);
        Rebuilt?.Invoke(this, EventArgs.Empty);
    }

    public void FlushRebuild()
    {
        if (!_rebuildPending)
            return;
        Build();
        Rebuilt?.Invoke(this, EventArgs.Empty);
    }

    private void Build()
    {
        _rebuildPending = false;
        DataPlotDesign.Default.ApplyAxesAndLayout(Plot, XAxisMode, UseLogScale, HideXAxis);
        if (!ShowXAxisTitle && Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom) is { } xAxis)
            xAxis.Title = null;

        Plot.Series.Clear();
        _plotted.Clear();
        _filteredSeries.Points.Clear();
        var gates = _gates.Where(g => g.DataPoints.Any(p => p.Moment == Moment)).OrderBy(g => g.GateNumber).ToList();
        var palette = OxyPalettes.Jet(Math.Max(gates.Count, 2));
        for (int i = 0; i < gates.Count; i++)
        {
            var series = new GateLineSeries
            {
                Color = palette.Colors[i],
                MarkerType = MarkerType.Circle,
                MarkerSize = 2,
                MarkerFill = palette.Colors[i],
                StrokeThickness = 1,
                Title = $"Gate {gates[i].GateNumber + 1}",
            };
            foreach (var dp in gates[i].DataPoints.Where(p => p.Moment == Moment).OrderBy(X))
            {
                var y = UseLogScale ? Math.Abs(dp.dbdt) : dp.dbdt;
                if (!double.IsFinite(y) || (UseLogScale && y <= 0))
                    continue;
                var point = new DataPoint(X(dp), y);
                _plotted.Add((point, ToMetadata(dp, gates[i].GateNumber)));
                if (dp.IsFiltered)
                {
                    _filteredSeries.Points.Add(new ScatterPoint(point.X, point.Y));
                    continue;
                }
                series.Points.Add(point);
                series.ErrorValues.Add(dp.Std is { } std ? Math.Abs(std * y) : null);
            }
            Plot.Series.Add(series);
        }
        Plot.Series.Add(_filteredSeries);
        Plot.Series.Add(_selectionSeries);
        ApplyPointStyle();
        ApplyYRange();
        RefreshSelectionSeries();
    }

    private double X(StackDataPoint dp) => XAxisMode == XAxisMode.GpsTimestamp
        ? DateTimeAxis.ToDouble(dp.GpsTimestamp.UtcDateTime)
        : dp.GetXAsDouble(XAxisMode);

    private PlotPointMetadata ToMetadata(StackDataPoint dp, int gateNumber) => new(
        dp.DatabaseId, dp.StationIndex, dp.Distance, dp.GpsTimestamp, dp.Moment, gateNumber,
        dp.IsFiltered, dp.FilterReason, dp.FilterReasonFlags);

    private void ApplyPointStyle()
    {
        foreach (var series in Plot.Series.OfType<GateLineSeries>())
        {
            series.ShowErrorBars = _showErrorBars;
            series.ShowDataPoints = _showDataPoints;
            series.MarkerType = _showDataPoints ? MarkerType.Circle : MarkerType.None;
        }
        if (!SuppressPlotInvalidation)
            Plot.InvalidatePlot(false);
    }

    /// <summary>Custom limits of the moment win; otherwise the range of the drawn points.</summary>
    private void ApplyYRange()
    {
        if (Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left) is not { } yAxis)
            return;

        HasCustomYAxisBounds = _boundsState.HasCustom(Moment);
        (double Min, double Max)? range = null;
        if (HasCustomYAxisBounds)
        {
            var (min, max) = _boundsState.GetCustom(Moment);
            range = (min!.Value, max!.Value);
        }
        else if (_plotted.Count > 0)
        {
            double lo = _plotted.Min(p => p.Point.Y), hi = _plotted.Max(p => p.Point.Y);
            range = UseLogScale ? (lo / YPadFactor, hi * YPadFactor) : (lo - 0.05 * (hi - lo), hi + 0.05 * (hi - lo));
        }

        if (range is not { } r || !(r.Max > r.Min) || (UseLogScale && r.Min <= 0))
            return;
        yAxis.Zoom(r.Min, r.Max);
        LastYAxisBounds = r;
        YAxisBoundsChanged?.Invoke(this, r);
    }

    private async Task LoadBoundsAsync()
    {
        if (ProjectId <= 0)
            return;
        try
        {
            _boundsState = await _yAxisBounds.LoadAsync(ProjectId);
            await _dispatcher.InvokeAsync(Rebuild);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load the data plot Y limits of project {ProjectId}", ProjectId);
        }
    }

    private async Task PromptCustomYAxisLimitsAsync()
    {
        var yAxis = Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
        var (min, max) = await _dialogService.PromptMinMaxAsync(yAxis?.ActualMinimum, yAxis?.ActualMaximum,
            UseLogScale ? double.Epsilon : double.MinValue, double.MaxValue, useScientificNotation: true);
        if (min is not { } lo || max is not { } hi || !(hi > lo) || ProjectId <= 0)
            return;
        _boundsState = await _yAxisBounds.SetCustomAsync(ProjectId, Moment, lo, hi);
        Rebuild();
    }

    public async Task ClearCustomYAxisBoundsAsync(bool invalidateVisualTree)
    {
        if (ProjectId > 0 && _boundsState.HasCustom(Moment))
            _boundsState = await _yAxisBounds.ClearCustomAndRecalculateAsync(ProjectId, Moment);
        if (invalidateVisualTree)
            Rebuild();
        else
            _rebuildPending = true;
    }

    public void ShowCursor(double x)
    {
        CursorXPosition = x;
        OnPropertyChanged(nameof(CursorXPosition));
    }

    public void HideCursor()
    {
        CursorXPosition = null;
        OnPropertyChanged(nameof(CursorXPosition));
    }

    //==============================
    // Selection
    //==============================
    public IReadOnlyList<PlotPointMetadata> GetPointsInScreenRect(Avalonia.Rect screenRect, bool additive)
    {
        var (xAxis, yAxis) = Axes();
        if (xAxis is null || yAxis is null)
            return Array.Empty<PlotPointMetadata>();
        var hits = _plotted.Where(p =>
        {
            var s = xAxis.Transform(p.Point.X, p.Point.Y, yAxis);
            return screenRect.Contains(new Avalonia.Point(s.X, s.Y));
        }).ToList();
        return Select(hits, additive);
    }

    public IReadOnlyList<PlotPointMetadata> GetPointsInXRange(double minX, double maxX, bool additive)
    {
        var hits = _plotted.Where(p => p.Point.X >= minX && p.Point.X <= maxX).ToList();
        var selected = Select(hits, additive);
        LastMultiSelectionRange = hits.Count > 0 ? (minX, maxX) : null;
        return selected;
    }

    private IReadOnlyList<PlotPointMetadata> Select(List<(DataPoint Point, PlotPointMetadata Meta)> hits, bool additive)
    {
        if (!additive)
            _selected.Clear();
        foreach (var hit in hits)
            if (!_selected.Contains(hit.Meta))
                _selected.Add(hit.Meta);
        LastMultiSelectedPoints = hits.Select(h => h.Point).ToList();
        LastMultiSelectedPointsDisabled = hits.Select(h => h.Meta.IsFiltered).ToList();
        LastMultiSelectionRange = hits.Count > 0 ? (hits.Min(h => h.Point.X), hits.Max(h => h.Point.X)) : null;
        RefreshSelectionSeries();
        return hits.Select(h => h.Meta).ToList();
    }

    /// <summary>Selects the drawn point nearest to the screen position, within the tolerance.</summary>
    public bool SelectNearestPoint(double px, double py, double tolerancePx)
    {
        var (xAxis, yAxis) = Axes();
        LastSelectedPoint = null;
        LastSelectedMetadata = null;
        if (xAxis is null || yAxis is null || _plotted.Count == 0)
            return false;
        var nearest = _plotted
            .Select(p => (p, Distance: xAxis.Transform(p.Point.X, p.Point.Y, yAxis).DistanceTo(new ScreenPoint(px, py))))
            .MinBy(t => t.Distance);
        if (nearest.Distance > tolerancePx)
            return false;
        _selected.Clear();
        _selected.Add(nearest.p.Meta);
        LastSelectedPoint = nearest.p.Point;
        LastSelectedMetadata = nearest.p.Meta;
        RefreshSelectionSeries();
        return true;
    }

    /// <summary>Selects again the given points that the new drawing still holds; returns those.</summary>
    public IReadOnlyList<PlotPointMetadata> ReselectPoints(IReadOnlyList<PlotPointMetadata> points)
    {
        var survived = _plotted
            .Where(p => points.Any(s => s.DataId == p.Meta.DataId && s.GateNumber == p.Meta.GateNumber && s.Moment == p.Meta.Moment))
            .Select(p => p.Meta)
            .ToList();
        _selected.Clear();
        _selected.AddRange(survived);
        RefreshSelectionSeries();
        return survived;
    }

    public void MirrorSingleSelection(DataPoint point, bool isFiltered) => Mirror([point], [isFiltered]);

    public void MirrorMultiSelection(IReadOnlyList<DataPoint> points, IReadOnlyList<bool> disabled) => Mirror(points, disabled);

    private void Mirror(IReadOnlyList<DataPoint> points, IReadOnlyList<bool> disabled)
    {
        _selected.Clear();
        _selected.AddRange(_plotted.Where(p => points.Contains(p.Point)).Select(p => p.Meta));
        RefreshSelectionSeries();
    }

    public void ClearSelectionVisuals(bool invalidate)
    {
        _selected.Clear();
        LastMultiSelectedPoints = null;
        LastMultiSelectedPointsDisabled = null;
        LastMultiSelectionRange = null;
        RefreshSelectionSeries(invalidate);
    }

    /// <summary>Drops the single highlighted point.</summary>
    public void ClearHover()
    {
        if (LastSelectedMetadata is { } meta)
            _selected.Remove(meta);
        LastSelectedPoint = null;
        LastSelectedMetadata = null;
        RefreshSelectionSeries();
    }

    /// <summary>Shows the selected points as they will look once disabled or enabled.</summary>
    public void ShowPendingFilterPreview(bool disable)
    {
        _selectionSeries.MarkerFill = disable ? OxyColors.Gray : OxyColors.Gold;
        Invalidate();
    }

    public void ClearPendingFilterPreview()
    {
        _selectionSeries.MarkerFill = OxyColors.Gold;
        Invalidate();
    }

    private void RefreshSelectionSeries(bool invalidate = true)
    {
        _selectionSeries.Points.Clear();
        foreach (var p in _plotted.Where(p => _selected.Contains(p.Meta)))
            _selectionSeries.Points.Add(new ScatterPoint(p.Point.X, p.Point.Y));
        if (invalidate)
            Invalidate();
    }

    private void Invalidate()
    {
        if (!SuppressPlotInvalidation)
            Plot.InvalidatePlot(false);
    }

    private (Axis? X, Axis? Y) Axes() => (
        Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom),
        Plot.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left));

    public void Dispose()
    {
        Rebuilt = null;
        YAxisBoundsChanged = null;
    }
}
