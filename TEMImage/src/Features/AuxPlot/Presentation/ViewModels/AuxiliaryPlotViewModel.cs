/*
 * Drives a small metrics plot that sits beside a main data plot. For the selected project and
 * section it fetches auxiliary metrics on a background thread: transmitter currents, Rx-Tx
 * distance, water depth, sensor temperature, GPS speed and GPS elevation. It fills seven fixed
 * OxyPlot line series, plotted against either profile coordinate or GPS timestamp. Selection
 * events, toggle properties and mode commands all funnel into RefreshDataAsync, which rebuilds the
 * series and then bounds and zooms both axes. The x view and the cursor are exchanged with other
 * plots through the axis and cursor sync groups. A suppress flag and a refresh-depth counter stop
 * the plot's own programmatic zooms from being broadcast back out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using TEMImage.Lang;
using TEMImage.Features.AuxPlot.Domain.Entities;
using TEMImage.Features.AuxPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Events;
using TEMImage.Shared.Events.Events.DataPlot;
using TEMImage.Shared.Events.Events.Plotting;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot;

namespace TEMImage.Features.AuxPlot.Presentation.ViewModels
{
    /// <summary>
    /// View model behind the auxiliary plot. It owns one PlotModel whose seven series objects live
    /// for the whole lifetime of the instance. Only their points, titles and visibility change
    /// between loads. The axes, by contrast, are replaced whenever the x mode switches.
    /// </summary>
    public class AuxiliaryPlotViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Used only by ApplySharedView, so that a burst of shared view updates asks for repaints
        /// through a throttle with a 100 ms interval instead of one repaint per update.
        /// </summary>
        private readonly PlotInvalidateThrottle _sharedViewRepaint = new(TimeSpan.FromMilliseconds(100));

        private readonly IEventSystem _events;
        private readonly IAxisSyncGroup _axisGroup;
        /// <summary>
        /// Kept so that Dispose can end the sync group subscriptions created in TrySubscribeEvents.
        /// </summary>
        private IDisposable? _axisSubscription;
        private readonly ICursorSyncGroup _cursorGroup;
        private IDisposable? _cursorSubscription;
        /// <summary>
        /// Identifies this plot in the cursor sync group, both when subscribing and inside every
        /// CursorIntent it publishes.
        /// </summary>
        private readonly Guid _cursorSourceId;

        private readonly IGetAuxiliaryMetricsUseCase _getMetrics;
        private readonly ILogger<AuxiliaryPlotViewModel> _logger;
        private readonly IDispatcher _dispatcher;

        /// <summary>
        /// Tolerance the CursorXPosition setter uses to treat two positions as equal. It stops
        /// PropertyChanged storms from tiny floating point jitter.
        /// </summary>
        private const double CursorEpsilon = 1e-9;
        private double? _cursorXPosition;
        /// <summary>
        /// Fraction of the viewport, as passed to ShowCursor. It is null when the cursor came from
        /// the sync group or when it is hidden.
        /// </summary>
        private double? _cursorViewportPosition01;

        /// <summary>
        /// Identifies this plot in the axis sync group, when subscribing and as the source of every
        /// AxisViewIntent.
        /// </summary>
        private readonly Guid _axisSourceId;
        private DateTimeAxis? _timeAxis;
        /// <summary>
        /// Full data extent of the time axis, in DateTimeAxis double units (days). _tMinRange is
        /// one five-hundredth of that span, with a floor of 1e-6.
        /// </summary>
        private double _tWorldMin;
        private double _tWorldMax;
        private double _tMinRange;

        /// <summary>
        /// After ConfigureAxes runs, exactly one of _profileAxis and _timeAxis is non-null,
        /// matching UseGpsTimestampXAxis.
        /// </summary>
        private LinearAxis? _profileAxis;

        /// <summary>
        /// -1 means no project. RefreshDataAsync only fetches when the id is positive.
        /// </summary>
        private int _projectId = -1;
        /// <summary>
        /// Null until the first section context arrives, which is why the code checks against null!
        /// before loading.
        /// </summary>
        private PlotSection _section = default!;
        private MomentType _moment;
        /// <summary>
        /// Guards the swap of _refreshCts between overlapping refreshes and Dispose.
        /// </summary>
        private readonly object _refreshLock = new();
        /// <summary>
        /// Each refresh cancels the previous one's token. This lets a superseded background load
        /// stop before it touches the series.
        /// </summary>
        private CancellationTokenSource? _refreshCts;
        /// <summary>
        /// Only the two transmitter current series start switched on. The rest start off until the
        /// user enables them.
        /// </summary>
        private bool _showTxCurrentLowMoment = true;
        private bool _showTxCurrentHighMoment = true;
        private bool _showRxTxDistance;
        private bool _showWaterDepth;
        private bool _showSensorTemp;
        private bool _showGpsSpeed;
        private bool _showGpsElevation;

        private readonly LineSeries _txCurrentLowSeries;
        private readonly LineSeries _txCurrentHighSeries;
        private readonly LineSeries _rxTxDistanceSeries;
        private readonly LineSeries _waterDepthSeries;
        private readonly LineSeries _sensorTempSeries;
        private readonly LineSeries _gpsSpeedSeries;
        private readonly LineSeries _gpsElevationSeries;
        /// <summary>
        /// Handler delegates are stored so they can be detached on rewiring and in Dispose. A fresh
        /// lambda could not be unsubscribed.
        /// </summary>
        private EventHandler<AxisChangedEventArgs>? _axisChangedHandler;
        private EventHandler<AxisChangedEventArgs>? _xAxisChangedHandler;
        private EventHandler? _plotUpdatedHandler;
        private Avalonia.Application? _themeApplication;

        /// <summary>
        /// Set while the code zooms the x axis itself, so BroadcastXChange ignores the resulting
        /// AxisChanged events.
        /// </summary>
        private bool _suppressAxisBroadcast;
        private bool _muteAxisBroadcast;
        /// <summary>
        /// Remembered profile-axis view, reused by RefreshProfileAxis. It is cleared on every
        /// fitToData refresh and on context change, so the view only survives refreshes that do not
        /// fit to data.
        /// </summary>
        private bool _hasLastView;
        private double _lastMin;
        private double _lastMax;
        /// <summary>
        /// Full data extent of the profile axis, padded 3 percent each side. _pMinRange is one
        /// five-hundredth of it, with a floor of 1e-6.
        /// </summary>
        private double _pWorldMin;
        private double _pWorldMax;
        private double _pMinRange;
        /// <summary>
        /// True while a deferred cursor overlay invalidation is posted. It keeps at most one post
        /// pending.
        /// </summary>
        private bool _cursorRefreshQueued;
        /// <summary>
        /// Greater than zero while RefreshDataAsync runs, including the awaited background fetch.
        /// BroadcastXChange publishes nothing in that window, so loading never pushes a half-built
        /// view to other plots.
        /// </summary>
        private int _auxRefreshDepth;

        /// <summary>
        /// Started at the beginning of each refresh. It is logged only when a section was selected.
        /// </summary>
        private static readonly TimingMetric PlotLoadMetric = new(
            "AuxPlot",
            "plot_load",
            "Loaded the auxiliary plot",
            LogLevel.Debug,
            TimeSpan.FromSeconds(1.5));

        /// <summary>
        /// Pairs the current project and section. Shared views are adopted only when their identity
        /// compares equal with ==, so a view published for other data is ignored.
        /// </summary>
        private AxisLoadIdentity LoadIdentity => new(_projectId, _section);

        public event PropertyChangedEventHandler? PropertyChanged;
        public PlotModel AuxPlotModel { get; }
        public ICommand ResetViewCommand { get; }
        private bool _showXAxisTitle = true;
        /// <summary>
        /// Switched by AuxPlotVisibilityChangedEvent. ApplyXAxisTitle adds or removes the bottom
        /// axis title to match.
        /// </summary>
        public bool ShowXAxisTitle
        {
            get => _showXAxisTitle;
            set
            {
                if (_showXAxisTitle == value) return;
                _showXAxisTitle = value;
                OnPropertyChanged();
                ApplyXAxisTitle();
            }
        }
        /// <summary>
        /// Every Show* setter reloads with fitToData true instead of just flipping IsVisible.
        /// ApplySeries fills points only for enabled series, so the data must be re-fetched, and
        /// the y range and remembered view refit to the new set. The returned task is not awaited;
        /// failures are logged inside RefreshDataAsync.
        /// </summary>
        public bool ShowTxCurrentLowMoment
        {
            get => _showTxCurrentLowMoment;
            set
            {
                if (_showTxCurrentLowMoment == value)
                {
                    return;
                }

                _showTxCurrentLowMoment = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool ShowTxCurrentHighMoment
        {
            get => _showTxCurrentHighMoment;
            set
            {
                if (_showTxCurrentHighMoment == value)
                {
                    return;
                }

                _showTxCurrentHighMoment = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool ShowRxTxDistance
        {
            get => _showRxTxDistance;
            set
            {
                if (_showRxTxDistance == value)
                {
                    return;
                }

                _showRxTxDistance = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool ShowWaterDepth
        {
            get => _showWaterDepth;
            set
            {
                if (_showWaterDepth == value)
                {
                    return;
                }

                _showWaterDepth = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool ShowSensorTemp
        {
            get => _showSensorTemp;
            set
            {
                if (_showSensorTemp == value)
                {
                    return;
                }

                _showSensorTemp = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool ShowGpsSpeed
        {
            get => _showGpsSpeed;
            set
            {
                if (_showGpsSpeed == value)
                {
                    return;
                }

                _showGpsSpeed = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool ShowGpsElevation
        {
            get => _showGpsElevation;
            set
            {
                if (_showGpsElevation == value)
                {
                    return;
                }

                _showGpsElevation = value;
                OnPropertyChanged();
                RefreshDataAsync(fitToData: true);
            }
        }

        private bool _isWaterDepthAvailable;
        /// <summary>
        /// Set from the loaded metrics. When the data becomes unavailable, ShowWaterDepth is turned
        /// off through its field, which avoids a second reload. PropertyChanged is still raised so
        /// a bound toggle updates. RefreshDataAsync sets this before ApplySeries, so the same load
        /// already hides the series.
        /// </summary>
        public bool IsWaterDepthAvailable
        {
            get => _isWaterDepthAvailable;
            private set
            {
                if (_isWaterDepthAvailable == value) return;
                _isWaterDepthAvailable = value;
                OnPropertyChanged();

                if (!value && ShowWaterDepth)
                {
                    _showWaterDepth = false;
                    OnPropertyChanged(nameof(ShowWaterDepth));
                }
            }
        }

        private bool _isRxTxDistanceAvailable;
        /// <summary>
        /// Same pattern as IsWaterDepthAvailable. Losing Rx-Tx distance data forces
        /// ShowRxTxDistance off without triggering another refresh.
        /// </summary>
        public bool IsRxTxDistanceAvailable
        {
            get => _isRxTxDistanceAvailable;
            private set
            {
                if (_isRxTxDistanceAvailable == value) return;
                _isRxTxDistanceAvailable = value;
                OnPropertyChanged();

                if (!value && ShowRxTxDistance)
                {
                    _showRxTxDistance = false;
                    OnPropertyChanged(nameof(ShowRxTxDistance));
                }
            }
        }

        private bool _useGpsTimestampXAxis;
        /// <summary>
        /// Switching mode replaces the x axis object through ConfigureAxes before reloading. The
        /// reload is needed because point X values differ between modes: profile coordinate versus
        /// converted GPS time. The two derived mode flags are notified too, so bound radio-style
        /// controls update.
        /// </summary>
        public bool UseGpsTimestampXAxis
        {
            get => _useGpsTimestampXAxis;
            set
            {
                if (_useGpsTimestampXAxis == value)
                {
                    return;
                }

                _useGpsTimestampXAxis = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsXAxisDistanceModeSelected));
                OnPropertyChanged(nameof(IsXAxisTimeModeSelected));
                ConfigureAxes();
                RefreshDataAsync(fitToData: true);
            }
        }

        public bool IsXAxisDistanceModeSelected => !UseGpsTimestampXAxis;

        public bool IsXAxisTimeModeSelected => UseGpsTimestampXAxis;

        public ICommand SetXAxisDistanceModeCommand { get; }
        public ICommand SetXAxisTimeModeCommand { get; }
        /// <summary>
        /// Two values count as the same when both are null, or both are set and differ by at most
        /// CursorEpsilon. For example, 5.0 to 5.0000000005 raises nothing, while null to 5.0 or 5.0
        /// to null raises PropertyChanged.
        /// </summary>
        public double? CursorXPosition
        {
            get => _cursorXPosition;
            private set
            {
                if (_cursorXPosition.HasValue == value.HasValue &&
                    (!_cursorXPosition.HasValue || Math.Abs(_cursorXPosition.Value - value!.Value) <= CursorEpsilon))
                {
                    return;
                }

                _cursorXPosition = value;
                OnPropertyChanged();
            }
        }

        private bool _showNoDataOverlay;
        public bool ShowNoDataOverlay
        {
            get => _showNoDataOverlay;
            private set
            {
                if (_showNoDataOverlay == value) return;
                _showNoDataOverlay = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Filled on every refresh from localized resources before it is first read by a bound
        /// view.
        /// </summary>
        private string _noDataMessage = null!;
        public string NoDataMessage
        {
            get => _noDataMessage;
            private set
            {
                if (_noDataMessage == value) return;
                _noDataMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Reads the actual, post-zoom minimum and maximum of the bottom axis, or null when there
        /// is none. It is notified after each refresh and each applied shared view.
        /// </summary>
        public (double? Min, double? Max)? CurrentXAxisRange
        {
            get
            {
                var xAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                return xAxis != null ? (xAxis.ActualMinimum, xAxis.ActualMaximum) : null;
            }
        }

        /// <summary>
        /// Order matters here. The series and legend must exist before InitModel adds them to the
        /// model. The collaborators must be assigned before InitModel, because ConfigureAxes and
        /// HookPlotUpdated may post through _dispatcher. Subscriptions come last, so no event
        /// handler runs against an unbuilt model.
        /// </summary>
        public AuxiliaryPlotViewModel(
            IEventSystem events,
            IGetAuxiliaryMetricsUseCase getMetrics,
            ILogger<AuxiliaryPlotViewModel> logger,
            IDispatcher dispatcher,
            IAxisSyncGroup axisGroup,
            ICursorSyncGroup cursorGroup)
        {
            // Separate ids for the cursor and axis groups. Each instance gets new ones, so two
            // auxiliary plots never share an identity.
            _cursorSourceId = Guid.NewGuid();
            _axisSourceId = Guid.NewGuid();

            _txCurrentLowSeries = CreateSeries();
            _txCurrentHighSeries = CreateSeries();
            _rxTxDistanceSeries = CreateSeries();
            _waterDepthSeries = CreateSeries();
            _sensorTempSeries = CreateSeries();
            _gpsSpeedSeries = CreateSeries();
            _gpsElevationSeries = CreateSeries();

            AuxPlotModel = new PlotModel
            {
                Title = null
            };

            _showXAxisTitle = true;

            // Created here because InitModel adds it to the model. Styling-dependent colours are
            // filled in later by ApplyLegendStyling.
            _legend = new()
            {
                LegendPlacement = LegendPlacement.Inside,
                LegendPosition = LegendPosition.TopCenter,
                LegendOrientation = LegendOrientation.Horizontal,
                ShowInvisibleSeries = false,
                LegendSymbolLength = 12,
                LegendSymbolMargin = 3,
                LegendItemSpacing = 8,
                LegendLineSpacing = 0,
                LegendPadding = 2,
                LegendMargin = 2,
                LegendBorderThickness = 0.5
            };

            _events = events;
            _axisGroup = axisGroup;
            _cursorGroup = cursorGroup;
            _getMetrics = getMetrics;
            _logger = logger;
            _dispatcher = dispatcher;

            ResetViewCommand = new RelayCommand(ResetView);
            // The commands change the local mode and also announce it, so other plots follow. This
            // plot receives its own event too. OnXAxisModeChangedEvent assigns only when the mode
            // differs, so no second reload happens.
            SetXAxisDistanceModeCommand = new RelayCommand(() =>
            {
                UseGpsTimestampXAxis = false;
                _events.Raise(new XAxisModeChangedEvent(XSharedAxisMode.ProfileCoordinate));
            });
            SetXAxisTimeModeCommand = new RelayCommand(() =>
            {
                UseGpsTimestampXAxis = true;
                _events.Raise(new XAxisModeChangedEvent(XSharedAxisMode.GpsTimeStamp));
            });

            InitModel();
            TrySubscribeEvents();
        }

        /// <summary>
        /// Returns every axis to its unzoomed state and repaints without re-reading series data.
        /// </summary>
        private void ResetView()
        {
            AuxPlotModel.ResetAllAxes();
            AuxPlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Raised when the view should redraw the cursor overlay, either directly or deferred while
        /// a render pass is active.
        /// </summary>
        internal event Action? CursorOverlayInvalidated;
        internal double? CursorViewportPosition01 => _cursorViewportPosition01;

        /// <summary>
        /// Any earlier handler is removed first, so repeated calls never stack handlers. After
        /// every model update, the plot area and axis transforms may have moved. The cursor overlay
        /// position and the legend headroom are therefore recomputed from there.
        /// </summary>
        private void HookPlotUpdated()
        {
            if (_plotUpdatedHandler != null)
            {
                AuxPlotModel.Updated -= _plotUpdatedHandler;
            }

            _plotUpdatedHandler = (_, _) =>
            {
                RefreshCursorOverlayScreenPosition();
                QueueLegendHeadroomSync();
            };
            AuxPlotModel.Updated += _plotUpdatedHandler;
            RefreshCursorOverlayScreenPosition();
        }

        /// <summary>
        /// Outside a render pass the overlay is invalidated at once. During a render pass it is
        /// deferred with a Background-priority post. The queued flag keeps several update callbacks
        /// from piling up more than one post.
        /// </summary>
        private void RefreshCursorOverlayScreenPosition()
        {
            if (!PlotRenderPass.IsActive)
            {
                CursorOverlayInvalidated?.Invoke();
                return;
            }

            if (_cursorRefreshQueued)
            {
                return;
            }

            _cursorRefreshQueued = true;
            _dispatcher.Post(() =>
            {
                _cursorRefreshQueued = false;
                CursorOverlayInvalidated?.Invoke();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// The viewport fraction is stored before CursorXPosition changes, so anything reacting to
        /// that property's change already sees the matching fraction.
        /// </summary>
        public void ShowCursor(double xPosition, double? viewportPosition01 = null)
        {
            _cursorViewportPosition01 = viewportPosition01;
            CursorXPosition = xPosition;
            RefreshCursorOverlayScreenPosition();
        }

        public void HideCursor()
        {
            _cursorViewportPosition01 = null;
            CursorXPosition = null;
            RefreshCursorOverlayScreenPosition();
        }

        /// <summary>
        /// A hide request is ignored while the group's current cursor is active and marked
        /// IsRelayed, so this plot does not clear it. Otherwise the cursor is updated locally
        /// first. Then an intent carrying this plot's id, section and current x mode is published
        /// with IsRelayed false.
        /// </summary>
        public void BroadcastCursorPosition(double? xPosition, double? viewportPosition01 = null)
        {
            if (xPosition == null && _cursorGroup.GetCurrentCursor() is { IsActive: true, IsRelayed: true })
            {
                return;
            }

            if (xPosition != null)
            {
                ShowCursor(xPosition.Value, viewportPosition01);
            }
            else
            {
                HideCursor();
            }

            _cursorGroup.SetCursor(new CursorIntent(
                _cursorSourceId,
                xPosition,
                _section,
                IsRelayed: false,
                UseGpsTimestampXAxis
                    ? CursorAxisMode.GpsTimeStamp
                    : CursorAxisMode.ProfileCoordinate));
        }

        /// <summary>
        /// A cursor from the group is shown without a viewport fraction. An inactive state, or one
        /// with no X, hides it.
        /// </summary>
        private void OnCursorChanged(SharedCursorState state)
        {
            if (state.IsActive && state.XPosition is { } xPosition)
            {
                ShowCursor(xPosition);
                return;
            }

            HideCursor();
        }

        /// <summary>
        /// A throw from any call here is logged and skips the subscriptions after it. The plot
        /// keeps working but stops following the events it missed.
        /// </summary>
        private void TrySubscribeEvents()
        {
            try
            {
                _events?.Subscribe<ProjectSelectionChangedEvent>(this, OnProjectChangedEvent);
                _events?.Subscribe<SectionSelectedEvent>(this, OnLineSelectedEvent);
                _events?.Subscribe<XAxisModeChangedEvent>(this, OnXAxisModeChangedEvent);

                _axisSubscription = _axisGroup.Subscribe(_axisSourceId, ApplySharedView);
                _cursorSubscription = _cursorGroup.Subscribe(_cursorSourceId, OnCursorChanged);

                _events?.Subscribe<DataPlotContextChangedEvent>(this, OnDataPlotContextChanged);
                _events?.Subscribe<AuxPlotVisibilityChangedEvent>(this, OnAuxPlotVisibilityChanged);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to subscribe the auxiliary plot to its events; it will not follow selection changes");
            }
        }

        /// <summary>
        /// Only the section changes; the current project and moment are kept.
        /// </summary>
        private void OnLineSelectedEvent(object? sender, SectionSelectedEvent e)
        {
            SetContext(_projectId, e.Section, _moment);
        }

        private void OnDataPlotContextChanged(object? sender, DataPlotContextChangedEvent e)
        {
            SetContext(e.ProjectUid, e.SelectedSection, e.SelectedMoment);
        }
        /// <summary>
        /// The plot's visibility flag controls whether its x axis shows a title.
        /// </summary>
        private void OnAuxPlotVisibilityChanged(object? sender, AuxPlotVisibilityChangedEvent e)
        {
            ShowXAxisTitle = e.IsVisible;
        }

        private void OnXAxisModeChangedEvent(object? sender, XAxisModeChangedEvent e)
        {
            bool useGpsTimestamp = e.Mode == XSharedAxisMode.GpsTimeStamp;

            if (UseGpsTimestampXAxis != useGpsTimestamp)
            {
                UseGpsTimestampXAxis = useGpsTimestamp;
            }
        }

        /// <summary>
        /// Only the first selected project id is used. An empty or null list drops the project and
        /// clears the plot. Reselecting the same id does nothing.
        /// </summary>
        private void OnProjectChangedEvent(object? sender, ProjectSelectionChangedEvent e)
        {
            if (e.ProjectIds == null || e.ProjectIds.Count == 0)
            {
                _projectId = -1;
                ClearPlotData();
                return;
            }

            int newId = e.ProjectIds[0];
            if (newId == _projectId)
            {
                return;
            }

            _projectId = newId;
            RefreshDataAsync(fitToData: true);
        }

        /// <summary>
        /// The fields are always overwritten, but a reload happens only when at least one of the
        /// three values actually changed.
        /// </summary>
        public void SetContext(int projectId, PlotSection section, MomentType moment)
        {
            bool changed = _projectId != projectId || _section != section || _moment != moment;
            _projectId = projectId;
            _section = section;
            _moment = moment;
            if (!changed)
            {
                return;
            }

            _hasLastView = false;
            RefreshDataAsync(fitToData: true);
        }

        /// <summary>
        /// The single loading path. It cancels any earlier refresh, fetches metrics in the
        /// background, and refills the enabled series. It then updates the no-data overlay, bounds
        /// the y axis and the current x axis, repaints, and finally adopts a matching shared view
        /// if one exists. Cancellation is swallowed silently; other failures are logged.
        /// </summary>
        private async Task RefreshDataAsync(bool fitToData = false)
        {
            CancellationToken ct;
            lock (_refreshLock)
            {
                _refreshCts?.Cancel();
                _refreshCts?.Dispose();
                _refreshCts = new CancellationTokenSource();
                ct = _refreshCts.Token;
            }
            if (fitToData)
            {
                // Fitting to data drops the remembered profile view, so RefreshProfileAxis zooms
                // to the full new extent.
                _hasLastView = false;
            }

            // Raised before any series or axis changes, so AxisChanged events during the load are
            // not broadcast.
            _auxRefreshDepth++;
            OperationTiming loadTiming = PlotLoadMetric.Start();

            try
            {
                // Hides every series and clears its points, so series left disabled in this load
                // show nothing from the previous one.
                ResetSeriesMetadata();

                // Clear existing lines
                foreach (var series in AuxPlotModel.Series.OfType<LineSeries>())
                {
                    series.Points.Clear();
                }

                AuxMetrics? metrics = null;
                // Without a positive project id and a section, the fetch is skipped. Metrics stay
                // null, the series stay empty, and no overlay is shown.
                if (_projectId > 0 && _section != null!)
                {
                    // Snapshot values for the background lambda, so the fetch is not affected if
                    // the fields change while it runs.
                    int projectId = _projectId;
                    PlotSection section = _section;
                    metrics = await _dispatcher.RunInBackground(() => _getMetrics.ExecuteAsync(projectId, section, ct), ct);
                    // A refresh that was superseded during the await stops here, before it writes
                    // any series. The resulting OperationCanceledException is caught below without
                    // logging.
                    ct.ThrowIfCancellationRequested();

                    if (metrics != null)
                    {
                        // Availability is applied before the series, so a toggle forced off here
                        // already hides its series in this same pass.
                        IsRxTxDistanceAvailable = metrics.RxTxDistanceAvailable;
                        IsWaterDepthAvailable = metrics.WaterDepthAvailable;
                        ApplySeries(_txCurrentLowSeries, "Tx Current LM (A)", metrics.TxCurrentLowMoment, ShowTxCurrentLowMoment);
                        ApplySeries(_txCurrentHighSeries, "Tx Current HM (A)", metrics.TxCurrentHighMoment, ShowTxCurrentHighMoment);
                        ApplySeries(_rxTxDistanceSeries, "Rx-Tx Dist. (m)", metrics.RxTxDistance, ShowRxTxDistance);
                        ApplySeries(_waterDepthSeries, "Water Depth (m)", metrics.WaterDepth, ShowWaterDepth);
                        ApplySeries(_sensorTempSeries, "Sensor Temp (°C)", metrics.SensorTemperature, ShowSensorTemp);
                        ApplySeries(_gpsSpeedSeries, "GPS Speed (m/s)", metrics.GpsSpeed, ShowGpsSpeed);
                        ApplySeries(_gpsElevationSeries, "GPS Elevation (m)", metrics.GpsElevation, ShowGpsElevation);

                        // World bounds from every metric list, visible or not, padded 3 percent.
                        // For example, X from 0 to 1000 gives -30 to 1030 and a minimum range of
                        // 1060 / 500 = 2.12. In profile mode with points, RefreshProfileAxis
                        // recomputes these from the visible series.
                        if (TryComputeProfileWorldFromMetrics(metrics, out double wMin, out double wMax))
                        {
                            _pWorldMin = wMin; _pWorldMax = wMax;
                            double ww = Math.Max(1e-6, _pWorldMax - _pWorldMin);
                            _pMinRange = Math.Max(ww / 500.0, 1e-6);
                        }
                    }
                }

                // Two different notions of data. hasAnyPoints looks at what is plotted, while
                // hasAnyDataLoaded looks at any metric list, including the unplotted B-field
                // distance. With data present but every toggle off, the plot is empty yet no
                // overlay appears.
                bool hasAnyPoints = AuxPlotModel.Series.OfType<LineSeries>().Any(s => s.Points.Count > 0);
                bool hasSectionSelected = _projectId > 0 && _section != null!;
                bool hasAnyDataLoaded = metrics != null &&
                    (metrics.TxCurrentLowMoment.Count > 0 ||
                     metrics.TxCurrentHighMoment.Count > 0 ||
                     metrics.RxTxDistance.Count > 0 ||
                     metrics.RxTxDistanceBField.Count > 0 ||
                     metrics.WaterDepth.Count > 0 ||
                     metrics.SensorTemperature.Count > 0 ||
                     metrics.GpsSpeed.Count > 0 ||
                     metrics.GpsElevation.Count > 0);

                // Uses the line wording only when the section reports IsSection false. A null
                // section also falls to the segment wording.
                NoDataMessage = (_section?.IsSection == false) ? Resources.Plot_NoDataForLine : Resources.Plot_NoDataForSegment;
                ShowNoDataOverlay = hasSectionSelected && !hasAnyDataLoaded;

                // Only the axis that matches the current x mode is refreshed; the other field is
                // null after ConfigureAxes.
                ApplyBoundedYAxis(hasAnyPoints, fitToData: fitToData);

                if (!UseGpsTimestampXAxis && _profileAxis != null)
                {
                    RefreshProfileAxis(hasAnyPoints);
                }
                else if (UseGpsTimestampXAxis && _timeAxis != null)
                {
                    RefreshTimeAxis(hasAnyPoints, metrics);
                }

                // InvalidatePlot(true) makes OxyPlot re-read the series data, not just repaint.
                AuxPlotModel.InvalidatePlot(true);
                OnPropertyChanged(nameof(CurrentXAxisRange));

                XSharedAxisMode mode = UseGpsTimestampXAxis
                    ? XSharedAxisMode.GpsTimeStamp
                    : XSharedAxisMode.ProfileCoordinate;
                // If another plot already published a view for the same data and mode, it is
                // adopted. This plot then lines up with the others instead of keeping its own fit.
                if (_axisGroup.GetCurrentView(mode) is { } shared && shared.LoadIdentity == LoadIdentity)
                {
                    ApplySharedView(shared);
                }

                if (hasSectionSelected)
                {
                    loadTiming.Log(_logger);
                }
            }
            catch (OperationCanceledException)
            {
                // Ignore cancellation
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to load auxiliary plot data for section {Section} of project {ProjectId}", _section?.Identifier, _projectId);
            }
            finally
            {
                // The decrement in finally keeps the depth balanced even when the load is
                // cancelled or fails.
                _auxRefreshDepth--;
            }
        }

        /// <summary>
        /// With points, the world extent comes from the plotted X values padded 3 percent, plus 10
        /// percent pan slack and a maximum range of twice the span. For X from 0 to 1000: world -30
        /// to 1030, span 1060, minimum range 2.12, absolute limits -136 to 1136, maximum range
        /// 2120. The view is the remembered one when present, otherwise the whole world.
        /// </summary>
        private void RefreshProfileAxis(bool hasPoints)
        {
            if (_profileAxis == null) return;

            if (hasPoints)
            {
                var (pmin, pmax) = ComputeProfileBoundsFromSeries();
                // Add 3% padding to avoid clipping exactly at the edges.
                const double pStartPadding = 0.03;
                double span = pmax - pmin;
                _pWorldMin = pmin - span * pStartPadding;
                _pWorldMax = pmax + span * pStartPadding;
                double spanP = Math.Max(1e-6, _pWorldMax - _pWorldMin);
                _pMinRange = Math.Max(spanP / 500.0, 1e-6);
                double panSlackP = spanP * 0.1;
                _profileAxis.AbsoluteMinimum = _pWorldMin - panSlackP;
                _profileAxis.AbsoluteMaximum = _pWorldMax + panSlackP;
                _profileAxis.MinimumRange = _pMinRange;
                _profileAxis.MaximumRange = Math.Max(spanP * 2.0, _pMinRange);

                double viewMin = _hasLastView ? _lastMin : _pWorldMin;
                double viewMax = _hasLastView ? _lastMax : _pWorldMax;
                // A remembered view can be inverted or empty; it is widened to the minimum range
                // so the zoom stays valid.
                if (viewMax <= viewMin) viewMax = viewMin + _pMinRange;

                // The zoom is programmatic, so broadcasting is suppressed around it. Only after a
                // successful zoom is the view remembered.
                _suppressAxisBroadcast = true;
                try
                {
                    SafeZoom(_profileAxis, viewMin, viewMax);
                    _hasLastView = true;
                    _lastMin = viewMin;
                    _lastMax = viewMax;
                }
                finally { _suppressAxisBroadcast = false; }
            }
            else
            {
                // With no points, the limits are removed (NaN means unbounded in OxyPlot) and the
                // axis is parked on a 0 to 1 placeholder range.
                _suppressAxisBroadcast = true;
                try
                {
                    _profileAxis.AbsoluteMinimum = double.NaN;
                    _profileAxis.AbsoluteMaximum = double.NaN;
                    _profileAxis.MinimumRange = 1e-6;
                    _profileAxis.Zoom(0, 1);
                }
                finally
                {
                    _suppressAxisBroadcast = false;
                }
            }
        }

        /// <summary>
        /// The time world comes from every metric's GPS timestamps when metrics exist, otherwise
        /// from the plotted points. Unlike the profile axis, there is no padding and no remembered
        /// view; it always zooms to the full extent. For one hour of data, the span is 1/24, about
        /// 0.0417 days. The minimum range is then about 7.2 s and the pan slack 6 minutes.
        /// </summary>
        private void RefreshTimeAxis(bool hasPoints, AuxMetrics? metrics)
        {
            if (_timeAxis == null) return;

            if (hasPoints)
            {
                var bounds = metrics == null ? ComputeTimeBoundsFromSeries() : ComputeTimeBoundsFromMetrics(metrics);
                double minDt = bounds.minDt;
                double maxDt = bounds.maxDt;

                // When the bounds do not form a real range, the axis keeps its previous limits and
                // zoom.
                if (maxDt > minDt)
                {
                    _tWorldMin = minDt;
                    _tWorldMax = maxDt;
                    _tMinRange = Math.Max((_tWorldMax - _tWorldMin) / 500.0, 1e-6);
                    double span = Math.Max(1e-6, _tWorldMax - _tWorldMin);

                    double panSlack = span * 0.10;
                    _timeAxis.AbsoluteMinimum = _tWorldMin - panSlack;
                    _timeAxis.AbsoluteMaximum = _tWorldMax + panSlack;
                    _timeAxis.MinimumRange = _tMinRange;
                    _timeAxis.MaximumRange = span * 2.0;

                    _suppressAxisBroadcast = true;
                    try { SafeZoom(_timeAxis, _tWorldMin, _tWorldMax); }
                    finally { _suppressAxisBroadcast = false; }
                }
            }
            else
            {
                _suppressAxisBroadcast = true;
                try
                {
                    _timeAxis.AbsoluteMinimum = double.NaN;
                    _timeAxis.AbsoluteMaximum = double.NaN;
                    _timeAxis.MinimumRange = 1e-6;
                    _timeAxis.Zoom(0, 1);
                }
                finally
                {
                    _suppressAxisBroadcast = false;
                }
            }
        }

        /// <summary>
        /// Points whichever x axis currently exists at BroadcastXChange. The handler is kept in a
        /// field so Dispose can detach it.
        /// </summary>
        private void WireAxisSync()
        {
            if (_axisChangedHandler != null)
            {
                if (_timeAxis != null) _timeAxis.AxisChanged -= _axisChangedHandler;
                if (_profileAxis != null) _profileAxis.AxisChanged -= _axisChangedHandler;
            }

            _axisChangedHandler = (_, _) => BroadcastXChange();

            if (_timeAxis != null) _timeAxis.AxisChanged += _axisChangedHandler;
            if (_profileAxis != null) _profileAxis.AxisChanged += _axisChangedHandler;
        }

        private void HookAxisChanged()
        {
            var xAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (xAxis == null) return;

            if (_xAxisChangedHandler != null)
            {
                xAxis.AxisChanged -= _xAxisChangedHandler;
            }

            _xAxisChangedHandler = (_, _) => BroadcastXChange();
            xAxis.AxisChanged += _xAxisChangedHandler;
        }

        /// <summary>
        /// Hidden series have no points, because ConfigureSeries clears them, so this measures only
        /// plotted data. When there are no points, or all share one X, it returns 0 to 1, so
        /// callers always get max greater than min.
        /// </summary>
        private (double, double) ComputeProfileBoundsFromSeries()
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;

            foreach (var series in AuxPlotModel.Series.OfType<LineSeries>())
            {
                foreach (var pt in series.Points)
                {
                    if (pt.X < min) min = pt.X;
                    if (pt.X > max) max = pt.X;
                }
            }

            if (double.IsFinite(min) && double.IsFinite(max) && max > min)
            {
                return (min, max);
            }

            return (0.0, 1.0);
        }

        /// <summary>
        /// In time mode the point X values are already DateTimeAxis doubles, so this reads the same
        /// X field as the profile version.
        /// </summary>
        private (double minDt, double maxDt) ComputeTimeBoundsFromSeries()
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;

            foreach (var series in AuxPlotModel.Series.OfType<LineSeries>())
            {
                foreach (var pt in series.Points)
                {
                    if (pt.X < min) min = pt.X;
                    if (pt.X > max) max = pt.X;
                }
            }

            if (double.IsFinite(min) && double.IsFinite(max) && max > min)
            {
                return (min, max);
            }

            return (0.0, 1.0);
        }

        /// <summary>
        /// Publishes a user pan or zoom to the axis group. It returns early on a programmatic zoom,
        /// during a refresh, on an invalid view, or when nothing is plotted. A world already
        /// published for the same data and mode is kept, so every plot shares the first publisher's
        /// extent. Otherwise this plot's own world is used, or the view itself as a last resort.
        /// </summary>
        private void BroadcastXChange()
        {
            if (_suppressAxisBroadcast || _muteAxisBroadcast || _auxRefreshDepth > 0)
            {
                return;
            }

            var xAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (xAxis == null) return;

            double viewMin = xAxis.ActualMinimum;
            double viewMax = xAxis.ActualMaximum;
            if (!double.IsFinite(viewMin) || !double.IsFinite(viewMax) || !(viewMax > viewMin))
            {
                return;
            }

            if (!AuxPlotModel.Series.OfType<LineSeries>().Any(s => s.Points.Count > 0))
            {
                return;
            }

            bool useTime = UseGpsTimestampXAxis;
            XSharedAxisMode mode = useTime
                ? XSharedAxisMode.GpsTimeStamp
                : XSharedAxisMode.ProfileCoordinate;

            double worldMin;
            double worldMax;
            if (_axisGroup.GetCurrentView(mode) is { } shared && shared.LoadIdentity == LoadIdentity)
            {
                worldMin = shared.WorldMin;
                worldMax = shared.WorldMax;
            }
            else
            {
                worldMin = useTime ? _tWorldMin : _pWorldMin;
                worldMax = useTime ? _tWorldMax : _pWorldMax;
            }

            if (!(worldMax > worldMin))
            {
                worldMin = viewMin;
                worldMax = viewMax;
            }

            _axisGroup.SetView(new AxisViewIntent(_axisSourceId, mode, viewMin, viewMax, worldMin, worldMax, LoadIdentity, true));
        }

        /// <summary>
        /// Adopts a view from the group only for the same data and x mode, with points present and
        /// valid ranges. It skips the work when the axis already shows that view within tolerance
        /// and the world matches. Limits mirror RefreshProfileAxis: for world 0 to 1000, absolute
        /// limits -100 to 1100, minimum range 2, maximum range 2000.
        /// </summary>
        private void ApplySharedView(SharedAxisView view)
        {
            if (view.LoadIdentity != LoadIdentity) return;

            bool useTime = UseGpsTimestampXAxis;
            XSharedAxisMode expectedMode = useTime
                ? XSharedAxisMode.GpsTimeStamp
                : XSharedAxisMode.ProfileCoordinate;
            if (view.Mode != expectedMode) return;

            var xAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (xAxis == null) return;

            if (!AuxPlotModel.Series.OfType<LineSeries>().Any(s => s.Points.Count > 0)) return;

            if (!(view.Max > view.Min) || !(view.WorldMax > view.WorldMin)) return;

            double currentWorldMin = useTime ? _tWorldMin : _pWorldMin;
            double currentWorldMax = useTime ? _tWorldMax : _pWorldMax;
            if (AlreadyShowing(xAxis, view.Min, view.Max)
                && currentWorldMin.Equals(view.WorldMin)
                && currentWorldMax.Equals(view.WorldMax))
            {
                return;
            }

            // Suppression stops this zoom from being broadcast back to the group, which would
            // otherwise echo between plots.
            _suppressAxisBroadcast = true;
            try
            {
                double span = view.WorldMax - view.WorldMin;
                double panSlack = span * 0.1;
                xAxis.AbsoluteMinimum = view.WorldMin - panSlack;
                xAxis.AbsoluteMaximum = view.WorldMax + panSlack;
                xAxis.MinimumRange = Math.Max(span / 500.0, 1e-6);
                xAxis.MaximumRange = Math.Max(span * 2.0, xAxis.MinimumRange);

                if (useTime)
                {
                    _tWorldMin = view.WorldMin;
                    _tWorldMax = view.WorldMax;
                }
                else
                {
                    _pWorldMin = view.WorldMin;
                    _pWorldMax = view.WorldMax;
                }

                SafeZoom(xAxis, view.Min, view.Max);
                _sharedViewRepaint.Request(() => AuxPlotModel.InvalidatePlot(false));
                OnPropertyChanged(nameof(CurrentXAxisRange));
            }
            finally
            {
                _suppressAxisBroadcast = false;
            }
        }

        /// <summary>
        /// The tolerance scales with the target span. For 0 to 1000 it is 0.001. The 1e-9 floor
        /// keeps it positive for a zero-width target.
        /// </summary>
        private static bool AlreadyShowing(Axis axis, double min, double max)
        {
            double tolerance = 1e-6 * Math.Max(1e-9, max - min);
            return Math.Abs(axis.ActualMinimum - min) <= tolerance
                && Math.Abs(axis.ActualMaximum - max) <= tolerance;
        }

        /// <summary>
        /// Zooms without violating the axis limits. NaN targets are ignored and a reversed pair is
        /// swapped. An unbounded or zero-width axis first gets limits 1 percent wider than the
        /// target. The range is then at least MinimumRange, centred on the target and clipped to
        /// the limits. For limits -136 to 1136, a minimum range of 2.12 and a target of 500 to 501,
        /// the result is 499.44 to 501.56.
        /// </summary>
        private static void SafeZoom(Axis axis, double min, double max)
        {
            if (double.IsNaN(min) || double.IsNaN(max)) return;

            if (max < min)
            {
                (min, max) = (max, min);
            }

            double absMin = axis.AbsoluteMinimum;
            double absMax = axis.AbsoluteMaximum;
            bool unbounded = double.IsNaN(absMin) || double.IsNaN(absMax);
            double absSpan = unbounded ? 0.0 : absMax - absMin;

            if (unbounded || absSpan < 1e-12)
            {
                double pad = Math.Max(1e-12, max - min) * 0.01 + 1e-12;
                axis.AbsoluteMinimum = min - pad;
                axis.AbsoluteMaximum = max + pad;
                absMin = axis.AbsoluteMinimum;
                absMax = axis.AbsoluteMaximum;
                absSpan = Math.Max(1e-12, absMax - absMin);
            }

            // A minimum range wider than the whole permitted span could never be satisfied, so it
            // is capped at that span.
            if (axis.MinimumRange > absSpan)
            {
                axis.MinimumRange = absSpan;
            }

            double range = Math.Max(axis.MinimumRange, max - min);
            double center = (min + max) * 0.5;
            double zoomMin = Math.Max(absMin, center - range * 0.5);
            double zoomMax = Math.Min(absMax, center + range * 0.5);

            // When clipping leaves almost no width, a tiny range around the centre is used. If
            // that also collapses, 1e-12 is added so Zoom gets a positive width.
            if (zoomMax - zoomMin < 1e-12)
            {
                double fallbackRange = Math.Max(axis.MinimumRange, absSpan * 1e-6);
                zoomMin = Math.Max(absMin, center - fallbackRange * 0.5);
                zoomMax = Math.Min(absMax, center + fallbackRange * 0.5);
                if (zoomMax <= zoomMin)
                {
                    zoomMax = zoomMin + 1e-12;
                }
            }

            axis.Zoom(zoomMin, zoomMax);
        }

        /// <summary>
        /// Non-finite X values are skipped. It returns false when no finite X exists or all X
        /// values are equal; in that case the caller keeps its earlier world.
        /// </summary>
        private static bool TryComputeProfileWorldFromMetrics(AuxMetrics metrics, out double worldMin, out double worldMax)
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            ExtendProfileBounds(metrics.TxCurrentLowMoment, ref min, ref max);
            ExtendProfileBounds(metrics.TxCurrentHighMoment, ref min, ref max);
            ExtendProfileBounds(metrics.RxTxDistance, ref min, ref max);
            ExtendProfileBounds(metrics.RxTxDistanceBField, ref min, ref max);
            ExtendProfileBounds(metrics.WaterDepth, ref min, ref max);
            ExtendProfileBounds(metrics.SensorTemperature, ref min, ref max);
            ExtendProfileBounds(metrics.GpsSpeed, ref min, ref max);
            ExtendProfileBounds(metrics.GpsElevation, ref min, ref max);

            if (!double.IsFinite(min) || !double.IsFinite(max) || !(max > min))
            {
                worldMin = 0.0;
                worldMax = 0.0;
                return false;
            }

            double padding = (max - min) * 0.03;
            worldMin = min - padding;
            worldMax = max + padding;
            return worldMax > worldMin;
        }

        private static (double minDt, double maxDt) ComputeTimeBoundsFromMetrics(AuxMetrics metrics)
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            ExtendTimeBounds(metrics.TxCurrentLowMoment, ref min, ref max);
            ExtendTimeBounds(metrics.TxCurrentHighMoment, ref min, ref max);
            ExtendTimeBounds(metrics.RxTxDistance, ref min, ref max);
            ExtendTimeBounds(metrics.RxTxDistanceBField, ref min, ref max);
            ExtendTimeBounds(metrics.WaterDepth, ref min, ref max);
            ExtendTimeBounds(metrics.SensorTemperature, ref min, ref max);
            ExtendTimeBounds(metrics.GpsSpeed, ref min, ref max);
            ExtendTimeBounds(metrics.GpsElevation, ref min, ref max);

            if (double.IsFinite(min) && double.IsFinite(max) && max > min)
            {
                return (min, max);
            }

            return (0.0, 1.0);
        }

        /// <summary>
        /// Accumulates into the caller's running bounds. Callers start them at positive and
        /// negative infinity, so untouched bounds stay infinite and signal "no data".
        /// </summary>
        internal static void ExtendProfileBounds(IReadOnlyList<DataPoint1D> pts, ref double min, ref double max)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                double x = pts[i].X;
                if (!double.IsFinite(x)) continue;
                if (x < min) min = x;
                if (x > max) max = x;
            }
        }

        /// <summary>
        /// Points without a GPS timestamp are skipped. Timestamps are converted through UTC into
        /// DateTimeAxis doubles, the same units ApplySeries plots.
        /// </summary>
        internal static void ExtendTimeBounds(IReadOnlyList<DataPoint1D> pts, ref double min, ref double max)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                DateTimeOffset? timestamp = pts[i].GpsTimestamp;
                if (!timestamp.HasValue) continue;

                double t = DateTimeAxis.ToDouble(timestamp.Value.UtcDateTime);
                if (!double.IsFinite(t)) continue;
                if (t < min) min = t;
                if (t > max) max = t;
            }
        }

        /// <summary>
        /// ConfigureSeries runs first, so a disabled series ends titled, hidden and empty. In time
        /// mode, points without a timestamp are dropped and the rest sorted by time, with X
        /// breaking ties, so the line is drawn chronologically. In profile mode, points keep their
        /// given order. A series that ends up empty is hidden and removed from the legend.
        /// </summary>
        private void ApplySeries(
            LineSeries series,
            string title,
            IReadOnlyList<DataPoint1D> points,
            bool visible)
        {
            ConfigureSeries(series, title, visible);

            if (!visible)
            {
                return;
            }

            if (UseGpsTimestampXAxis)
            {
                var timedPoints = points
                    .Where(p => p.GpsTimestamp.HasValue)
                    .OrderBy(p => p.GpsTimestamp!.Value)
                    .ThenBy(p => p.X)
                    .ToList();

                foreach (var datapoint in timedPoints)
                {
                    double xValue = DateTimeAxis.ToDouble(datapoint.GpsTimestamp!.Value.UtcDateTime);
                    series.Points.Add(new DataPoint(xValue, datapoint.Y));
                }
            }
            else
            {
                foreach (var datapoint in points)
                {
                    series.Points.Add(new DataPoint(datapoint.X, datapoint.Y));
                }
            }

            if (series.Points.Count == 0)
            {
                series.IsVisible = false;
                series.RenderInLegend = false;
            }
        }

        /// <summary>
        /// Clears only the points. Axes, titles and visibility flags stay as they are until the
        /// next refresh.
        /// </summary>
        private void ClearPlotData()
        {
            foreach (var series in AuxPlotModel.Series.OfType<LineSeries>())
            {
                series.Points.Clear();
            }

            ShowNoDataOverlay = false;
            AuxPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Fits the y axis to the visible points with 20 percent view padding, then allows 10
        /// percent more for panning. For Y from 10 to 20: view 8 to 22, limits 6.6 to 23.4, minimum
        /// range 0.0336, maximum range 16.8. Without fitToData, the current zoom is kept but
        /// clipped to the new limits. If clipping empties it, the fitted view is used.
        /// </summary>
        private void ApplyBoundedYAxis(bool hasPoints, bool fitToData)
        {
            var yAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
            if (yAxis == null)
            {
                return;
            }

            if (!hasPoints)
            {
                ResetYAxisBoundsConstraints(yAxis);
                yAxis.Zoom(0, 1);
                return;
            }

            double yMin = double.PositiveInfinity;
            double yMax = double.NegativeInfinity;

            foreach (var series in AuxPlotModel.Series.OfType<LineSeries>())
            {
                if (!series.IsVisible) continue;
                foreach (var pt in series.Points)
                {
                    if (!double.IsFinite(pt.Y)) continue;
                    if (pt.Y < yMin) yMin = pt.Y;
                    if (pt.Y > yMax) yMax = pt.Y;
                }
            }

            if (!double.IsFinite(yMin) || !double.IsFinite(yMax))
            {
                return;
            }

            // A flat series has no span to pad. It is widened by 10 percent of its magnitude, so a
            // constant 5 becomes 4.5 to 5.5. The 1e-9 term covers a constant 0.
            if (yMax <= yMin)
            {
                double pad = Math.Abs(yMin) * 0.1 + 1e-9;
                yMin -= pad;
                yMax += pad;
            }

            double viewPadding = (yMax - yMin) * 0.2;
            double viewMin = yMin - viewPadding;
            double viewMax = yMax + viewPadding;

            if (viewMax <= viewMin)
            {
                return;
            }

            double boundPadding = (viewMax - viewMin) * 0.1;
            double boundMin = viewMin - boundPadding;
            double boundMax = viewMax + boundPadding;

            if (boundMax <= boundMin)
            {
                return;
            }

            yAxis.AbsoluteMinimum = boundMin;
            yAxis.AbsoluteMaximum = boundMax;

            double spanY = boundMax - boundMin;
            double minRange = Math.Max(spanY / 500.0, 1e-9);
            yAxis.MinimumRange = minRange;
            yAxis.MaximumRange = Math.Max(spanY, minRange);

            double newMin, newMax;
            if (!fitToData && double.IsFinite(yAxis.ActualMinimum) && double.IsFinite(yAxis.ActualMaximum) && yAxis.ActualMaximum > yAxis.ActualMinimum)
            {
                newMin = Math.Max(boundMin, yAxis.ActualMinimum);
                newMax = Math.Min(boundMax, yAxis.ActualMaximum);
                if (newMax <= newMin)
                {
                    newMin = viewMin;
                    newMax = viewMax;
                }
            }
            else
            {
                newMin = viewMin;
                newMax = viewMax;
            }

            yAxis.Zoom(newMin, newMax);
        }

        /// <summary>
        /// NaN removes each constraint in OxyPlot, so an empty plot can be zoomed freely.
        /// </summary>
        private static void ResetYAxisBoundsConstraints(Axis yAxis)
        {
            yAxis.AbsoluteMinimum = double.NaN;
            yAxis.AbsoluteMaximum = double.NaN;
            yAxis.MinimumRange = double.NaN;
            yAxis.MaximumRange = double.NaN;
        }

        /// <summary>
        /// The legend background alpha is out of 255. The gap, the tolerance and the headroom cap
        /// are in screen units; the cap is a fraction of the plot area height.
        /// </summary>
        private const byte LegendBackgroundAlpha = 190;
        private const double LegendDataGap = 4.0;
        private const double MaxLegendHeadroomFraction = 0.6;
        private const double LegendHeadroomTolerance = 0.5;

        private readonly Legend _legend;
        private double _legendHeadroom;
        private bool _legendHeadroomQueued;

        /// <summary>
        /// Reads the model's text colour and font size, so PlotThemeStyling.Apply must run before
        /// this, as it does in InitModel and RefreshThemeStyling. Item spacing overrides the
        /// constructor's 8 only when the theme defines the resource.
        /// </summary>
        private void ApplyLegendStyling(Avalonia.Application app)
        {
            _legend.LegendBackground = OxyColor.FromAColor(LegendBackgroundAlpha, PlotThemeColors.GetColor(app, "Plot.Legend.Background"));
            _legend.LegendBorder = OxyColor.FromAColor(LegendBackgroundAlpha, PlotThemeColors.GetColor(app, "Plot.Axis.Line"));
            _legend.LegendTextColor = AuxPlotModel.TextColor;
            _legend.LegendFontSize = AuxPlotModel.DefaultFontSize;
            if (PlotThemeStyling.TryGetDouble(app, "Plot.Legend.ItemSpacing", out double itemSpacing))
            {
                _legend.LegendItemSpacing = itemSpacing;
            }
        }

        /// <summary>
        /// Runs only during a render pass, when legend and plot areas have just been measured. At
        /// most one sync is pending at a time.
        /// </summary>
        private void QueueLegendHeadroomSync()
        {
            if (!PlotRenderPass.IsActive || _legendHeadroomQueued)
            {
                return;
            }

            _legendHeadroomQueued = true;
            _dispatcher.Post(() =>
            {
                _legendHeadroomQueued = false;
                SyncLegendHeadroom();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Reserves space above the data so lines are not drawn under the legend, by setting the y
        /// axis's top data margin. That change repaints and triggers Updated again. Changes below
        /// the 0.5 tolerance are ignored, which ends the loop once the value settles.
        /// </summary>
        internal void SyncLegendHeadroom()
        {
            double headroom = ComputeLegendHeadroom();
            if (Math.Abs(headroom - _legendHeadroom) < LegendHeadroomTolerance)
            {
                return;
            }

            _legendHeadroom = headroom;
            var yAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
            if (yAxis != null)
            {
                yAxis.MaximumDataMargin = headroom;
            }

            AuxPlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Headroom is how far the legend reaches down into the plot area, plus a 4 unit gap. For
        /// plot top 10 and legend bottom 30 it is 24, capped at 60 for a plot 100 high. It is zero
        /// when no series would appear in the legend or the areas are not yet measured.
        /// </summary>
        private double ComputeLegendHeadroom()
        {
            bool hasVisibleLegend = AuxPlotModel.IsLegendVisible
                && AuxPlotModel.Series.Any(s => s.IsVisible
                    && s.RenderInLegend
                    && !string.IsNullOrEmpty(s.Title));

            var plotArea = AuxPlotModel.PlotArea;
            var legendArea = _legend.LegendArea;
            if (!hasVisibleLegend || plotArea.Height <= 0.0 || legendArea.Height <= 0.0)
            {
                return 0.0;
            }

            double overlap = legendArea.Bottom - plotArea.Top + LegendDataGap;
            return Math.Clamp(overlap, 0.0, plotArea.Height * MaxLegendHeadroomFraction);
        }

        public void Dispose()
        {
            // Every unsubscribe is isolated so a throw in one cannot orphan the rest.
            try
            {
                // Cancelling under the lock stops any running load at its next cancellation check.
                // Nulling the source leaves nothing for a later dispose to touch.
                lock (_refreshLock)
                {
                    _refreshCts?.Cancel();
                    _refreshCts?.Dispose();
                    _refreshCts = null;
                }
            }
            catch (Exception ex) { LogTeardownFailure(ex, "refresh cancellation"); }

            try { _events?.Unsubscribe<ProjectSelectionChangedEvent>(this); }
            catch (Exception ex) { LogTeardownFailure(ex, "ProjectSelectionChangedEvent"); }

            try { _events?.Unsubscribe<SectionSelectedEvent>(this); }
            catch (Exception ex) { LogTeardownFailure(ex, "SectionSelectedEvent"); }

            try { _events?.Unsubscribe<XAxisModeChangedEvent>(this); }
            catch (Exception ex) { LogTeardownFailure(ex, "XAxisModeChangedEvent"); }

            try { _axisSubscription?.Dispose(); _axisSubscription = null; }
            catch (Exception ex) { LogTeardownFailure(ex, "axis sync subscription"); }

            try { _cursorSubscription?.Dispose(); _cursorSubscription = null; }
            catch (Exception ex) { LogTeardownFailure(ex, "cursor sync subscription"); }

            try { _events?.Unsubscribe<DataPlotContextChangedEvent>(this); }
            catch (Exception ex) { LogTeardownFailure(ex, "DataPlotContextChangedEvent"); }

            try { _events?.Unsubscribe<AuxPlotVisibilityChangedEvent>(this); }
            catch (Exception ex) { LogTeardownFailure(ex, "AuxPlotVisibilityChangedEvent"); }

            try
            {
                if (_axisChangedHandler != null)
                {
                    if (_timeAxis != null) _timeAxis.AxisChanged -= _axisChangedHandler;
                    if (_profileAxis != null) _profileAxis.AxisChanged -= _axisChangedHandler;
                }

                var xAxis = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
                if (_xAxisChangedHandler != null && xAxis != null)
                    xAxis.AxisChanged -= _xAxisChangedHandler;
                if (_plotUpdatedHandler != null)
                {
                    AuxPlotModel.Updated -= _plotUpdatedHandler;
                }
                if (_themeApplication is not null)
                {
                    _themeApplication.PropertyChanged -= OnThemeApplicationPropertyChanged;
                    _themeApplication = null;
                }
            }
            catch (Exception ex) { LogTeardownFailure(ex, "plot handlers"); }
        }

        private void LogTeardownFailure(Exception ex, string step)
        {
            _logger.LogWarning(ex, "Auxiliary plot teardown step {Step} failed", step);
        }

        /// <summary>
        /// ConfigureAxes runs first so the y and x axes exist, then the legend and the seven series
        /// are added in a fixed order. Top and bottom margins are NaN so OxyPlot sizes them itself.
        /// Theme styling is applied only when an Avalonia application exists. ResetSeriesMetadata
        /// then gives every series its title while keeping it hidden.
        /// </summary>
        private void InitModel()
        {
            ConfigureAxes();
            AuxPlotModel.IsLegendVisible = true;
            AuxPlotModel.Legends.Add(_legend);

            AuxPlotModel.Series.Add(_txCurrentLowSeries);
            AuxPlotModel.Series.Add(_txCurrentHighSeries);
            AuxPlotModel.Series.Add(_rxTxDistanceSeries);
            AuxPlotModel.Series.Add(_waterDepthSeries);
            AuxPlotModel.Series.Add(_sensorTempSeries);
            AuxPlotModel.Series.Add(_gpsSpeedSeries);
            AuxPlotModel.Series.Add(_gpsElevationSeries);

            AuxPlotModel.PlotMargins = new OxyThickness(
            left: 65.0,
            top: double.NaN,
            right: 37.0,
            bottom: double.NaN);
            AuxPlotModel.Padding = new OxyThickness(8.0, 0.0, 8.0, 0.0);

            var app = Avalonia.Application.Current;
            if (app is not null)
            {
                PlotThemeStyling.Apply(AuxPlotModel, app);
                ApplySeriesStyling(app);
                ApplyLegendStyling(app);
            }
            ResetSeriesMetadata();
            HookPlotUpdated();
            SubscribeToThemeChanges();
        }

        private void SubscribeToThemeChanges()
        {
            _themeApplication = Avalonia.Application.Current;
            if (_themeApplication is null)
            {
                return;
            }

            _themeApplication.PropertyChanged += OnThemeApplicationPropertyChanged;
        }

        /// <summary>
        /// Reacts only to the two theme variant properties. When raised off the UI thread, the
        /// restyle is posted at Render priority instead of touching the model directly.
        /// </summary>
        private void OnThemeApplicationPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            string? propertyName = e.Property?.Name;
            if (propertyName is not ("ActualThemeVariant" or "RequestedThemeVariant"))
            {
                return;
            }

            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.Post(RefreshThemeStyling, DispatcherPriority.Render);
                return;
            }

            RefreshThemeStyling();
        }

        /// <summary>
        /// Repeats the styling sequence from InitModel so axes, series and legend all pick up the
        /// new theme colours.
        /// </summary>
        private void RefreshThemeStyling()
        {
            var app = Avalonia.Application.Current;
            if (app is null)
            {
                return;
            }

            PlotThemeStyling.Apply(AuxPlotModel, app);
            ApplySeriesStyling(app);
            ApplyLegendStyling(app);
            AuxPlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Sets the title for the current x mode, or removes it when titles are switched off, then
        /// repaints without reloading data.
        /// </summary>
        private void ApplyXAxisTitle()
        {
            var ax = AuxPlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (ax == null) return;
            ax.Title = _showXAxisTitle
                ? GetXAxisTitle(UseGpsTimestampXAxis)
                : null;
            AuxPlotModel.InvalidatePlot(false);
        }
        private static string GetXAxisTitle(bool useGpsTimestampXAxis)
        {
            return !useGpsTimestampXAxis
                ? Resources.DataPlot_DistanceM
                : Resources.DataPlot_Time;
        }

        /// <summary>
        /// Rebuilds every axis. The zoom is therefore lost and the caller must refresh data
        /// afterwards, as the UseGpsTimestampXAxis setter does. The new y axis starts from the
        /// current legend headroom so the reserved space survives a mode switch. BroadcastXChange
        /// is rewired to the new x axis and the theme is reapplied to the new axes.
        /// </summary>
        private void ConfigureAxes()
        {
            AuxPlotModel.Axes.Clear();

            // Left Y-Axis
            AuxPlotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = null,
                MaximumDataMargin = _legendHeadroom
            });

            var app = Avalonia.Application.Current;
            if (UseGpsTimestampXAxis)
            {
                var timeAxis = new DateTimeAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = GetXAxisTitle(UseGpsTimestampXAxis),
                    StringFormat = "HH:mm:ss",
                    MinimumPadding = 0.03,
                    MaximumPadding = 0.03
                };
                _timeAxis = timeAxis;
                _profileAxis = null;

                AuxPlotModel.Axes.Add(timeAxis);
            }
            else
            {
                var profileAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = GetXAxisTitle(UseGpsTimestampXAxis),
                    MinimumPadding = 0.03,
                    MaximumPadding = 0.03
                };
                _profileAxis = profileAxis;
                _timeAxis = null;

                AuxPlotModel.Axes.Add(profileAxis);
            }

            WireAxisSync();

            if (app is not null)
            {
                PlotThemeStyling.Apply(AuxPlotModel, app);
                ApplySeriesStyling(app);
            }

            RefreshCursorOverlayScreenPosition();
        }

        /// <summary>
        /// Series start hidden and out of the legend, so nothing is drawn before the first load.
        /// </summary>
        private static LineSeries CreateSeries() => new()
        {
            StrokeThickness = 1.5,
            MarkerType = MarkerType.Circle,
            MarkerSize = 2.5,
            MarkerStrokeThickness = 0.0,
            RenderInLegend = false,
            IsVisible = false
        };

        /// <summary>
        /// Restores the fixed titles and hides every series, clearing its points, at the start of
        /// each refresh.
        /// </summary>
        private void ResetSeriesMetadata()
        {
            ConfigureSeries(_txCurrentLowSeries, "Tx Current LM (A)", false);
            ConfigureSeries(_txCurrentHighSeries, "Tx Current HM (A)", false);
            ConfigureSeries(_rxTxDistanceSeries, "Rx-Tx Dist. (m)", false);
            ConfigureSeries(_waterDepthSeries, "Water Depth (m)", false);
            ConfigureSeries(_sensorTempSeries, "Sensor Temp (°C)", false);
            ConfigureSeries(_gpsSpeedSeries, "GPS Speed (m/s)", false);
            ConfigureSeries(_gpsElevationSeries, "GPS Elevation (m)", false);
        }

        private void ApplySeriesStyling(Avalonia.Application app)
        {
            ApplySeriesColor(_txCurrentLowSeries, app, "Plot.Aux.TxCurrentLow");
            ApplySeriesColor(_txCurrentHighSeries, app, "Plot.Aux.TxCurrentHigh");
            ApplySeriesColor(_rxTxDistanceSeries, app, "Plot.Aux.RxTxDistance");
            ApplySeriesColor(_waterDepthSeries, app, "Plot.Aux.WaterDepth");
            ApplySeriesColor(_sensorTempSeries, app, "Plot.Aux.SensorTemp");
            ApplySeriesColor(_gpsSpeedSeries, app, "Plot.Aux.GpsSpeed");
            ApplySeriesColor(_gpsElevationSeries, app, "Plot.Aux.GpsElevation");
        }

        /// <summary>
        /// Line and marker share one theme colour, so a series with markers reads as one colour.
        /// </summary>
        private static void ApplySeriesColor(LineSeries series, Avalonia.Application app, string resourceKey)
        {
            var color = PlotThemeColors.GetColor(app, resourceKey);
            series.Color = color;
            series.MarkerFill = color;
        }

        /// <summary>
        /// Legend membership follows visibility, and hiding also clears points. This is why the
        /// point-scanning helpers see only visible data.
        /// </summary>
        private static void ConfigureSeries(LineSeries series, string title, bool isVisible)
        {
            series.Title = title;
            series.IsVisible = isVisible;
            series.RenderInLegend = isVisible;
            if (!isVisible)
            {
                series.Points.Clear();
            }
        }
    }
}
