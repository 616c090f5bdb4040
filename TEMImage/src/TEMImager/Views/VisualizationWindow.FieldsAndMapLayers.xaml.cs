/*
 * Drives the map side of the visualization window. It copies interpolation parameters from the
 * text boxes into UserSettings.Instance and saves them. It keeps the heat-map raster, station
 * dots, inversion-position dots, route, profile overlays and live GPS layer stacked in a fixed
 * order, and it lets the user step through model layers. Choosing a layer either reuses an image
 * from _heatmapCache or generates a new one, and a failed generation removes the heat-map layer.
 * The visibility paths end by reapplying overlay ordering and refreshing, while
 * _suppressLayerDropdownEvent and the interpolation readiness flags keep programmatic UI changes
 * from triggering generation or saves.
 */
using System;
using System.Collections.Generic;
using TEMImager.Services;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Limiting;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Mapsui.UI.Wpf;
using Mapsui.Widgets;
using Mapsui.Widgets.MenuBar;
using Mapsui.Widgets.ScaleBar;
using Mapsui.Utilities;
using Mapsui.Nts;
using NetTopologySuite.Geometries;
using SkiaSharp;
using System.Data.Common;
using System.Data.SQLite;
using System.Collections.Concurrent;
using System.Data;
using System.Security.Cryptography;
using System.Net.Security;
using MaxRev.Gdal.Core;
using Ookii.Dialogs.Wpf;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.SkiaSharp.Wpf;
using OxyPlot.Series;
using Newtonsoft.Json;
using OxyPlot.Wpf;
using TEMImager.Helper;

namespace TEMImager.Views
{
    /// <summary>
    /// Interaction logic for VisualizationWindow.xaml
    /// </summary>
    public partial class VisualizationWindow : Window
    {
        // Volatile flag used to avoid locking for log transform state access from background threads
        private volatile bool _useLogData = true;
        // Service used for generating raster maps.
        private readonly PlottingService _plottingService = new PlottingService();

        /// <summary>
        /// Reads Inverse Distance Weighting (IDW) parameters from the UI and applies
        /// sensible bounds so interpolation remains stable even with user input variations.
        /// </summary>
        private void SaveIdwSettingsFromUi(UserSettings settings)
        {
            // Each value starts from the stored setting, so a missing box or text that fails to
            // parse leaves that setting unchanged. Each box is read inside its own try, so a
            // failure on one box does not skip the others.
            IdwSettings idw = settings.IdwSettings;

            double power = idw.Power;
            double radius = idw.Radius;
            int minNeighbors = idw.MinNeighbors;
            int maxNeighbors = idw.MaxNeighbors;

            try
            {
                if (IdwPowerBox != null)
                {
                    // Power and radius parse with the invariant culture and NumberStyles.Float,
                    // which accepts a dot decimal and an exponent but no group separator. So "2.5"
                    // gives 2.5, while "2,5" fails and the stored power stays.
                    if (double.TryParse(IdwPowerBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double p))
                        power = p;
                }
            }
            catch
            {
            }

            try
            {
                if (IdwRadiusBox != null)
                {
                    if (double.TryParse(IdwRadiusBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r))
                        radius = r;
                }
            }
            catch
            {
            }

            try
            {
                if (IdwMinNeighboursBox != null)
                {
                    // Neighbor counts use int.TryParse with the current culture and integer style,
                    // so text like "6.0" is rejected and the stored count is kept.
                    if (int.TryParse(IdwMinNeighboursBox.Text, out int m))
                        minNeighbors = m;
                }
            }
            catch
            {
            }

            try
            {
                if (IdwKmaxBox != null)
                {
                    if (int.TryParse(IdwKmaxBox.Text, out int k))
                        maxNeighbors = k;
                }
            }
            catch
            {
            }

            idw.Power = power;
            idw.Radius = radius;
            idw.MinNeighbors = minNeighbors;
            // The maximum is lifted to at least the minimum before it is stored: min 8 and max 4
            // from the boxes store max 8. EnsureRanges is called only after all four values have
            // been written.
            idw.MaxNeighbors = Math.Max(minNeighbors, maxNeighbors);
            idw.EnsureRanges();
        }

        /// <summary>
        /// Reads Kriging search settings from UI and normalizes them before calculation.
        /// </summary>
        private void SaveKrigingSettingsFromUi(UserSettings settings)
        {
            // Follows the same pattern as the IDW reader: the stored values are the defaults, and
            // each box overrides its value only on a successful parse.
            KrigingSettings kriging = settings.KrigingSettings;

            double radius = kriging.SearchRadiusMeters;
            int minNeighbors = kriging.MinNeighbors;
            int maxNeighbors = kriging.MaxNeighbors;

            try
            {
                // The radius box is looked up by name at runtime. If no element has that name, or
                // it is not a TextBox, the stored radius is kept.
                if (FindName("KrigingRadiusBox") is TextBox kr)
                {
                    if (double.TryParse(kr.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r))
                        radius = r;
                }
            }
            catch
            {
            }

            try
            {
                if (KrigingMinNeighboursBox != null)
                {
                    if (int.TryParse(KrigingMinNeighboursBox.Text, out int minNeighbors2))
                        minNeighbors = minNeighbors2;
                }
            }
            catch
            {
            }

            try
            {
                if (KrigingKMaxBox != null)
                {
                    if (int.TryParse(KrigingKMaxBox.Text, out int maxNeighbors2))
                        maxNeighbors = maxNeighbors2;
                }
            }
            catch
            {
            }

            kriging.SearchRadiusMeters = radius;
            kriging.MinNeighbors = minNeighbors;
            // As with IDW, a maximum below the minimum is raised to the minimum before
            // EnsureRanges is called.
            kriging.MaxNeighbors = Math.Max(minNeighbors, maxNeighbors);
            kriging.EnsureRanges();
        }

        /// <summary>
        /// Synchronizes the control panel settings into `UserSettings.Instance`
        /// while the user tweaks interpolation parameters.
        /// </summary>
        private void PersistInterpolationSettingsFromUi(bool force = false)
        {
            // The suppression flag returns even when force is true, while force only bypasses the
            // readiness check. The constructor clears readiness, so calls made while the controls
            // are being initialized are ignored unless forced.
            if (_suppressInterpolationSettingsPersistence)
                return;
            if (!force && !_interpolationSettingsReady)
                return;

            try
            {
                UserSettings settings = UserSettings.Instance;
                // The settings objects are ensured first because the IDW and Kriging readers
                // dereference settings.IdwSettings and settings.KrigingSettings without null
                // checks.
                EnsureInterpolationSettingsObjects(settings);
                SaveSharedInterpolationSettingsFromUi(settings);
                SaveIdwSettingsFromUi(settings);
                SaveKrigingSettingsFromUi(settings);

                // Global persistence interface (explicit save).
                SaveUserSettingsSafe();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The constructor wires this to the LostFocus event of each IDW, grid-resolution and
        /// Kriging box. Values are therefore persisted when a field loses focus rather than on
        /// every keystroke.
        /// </summary>
        private void InterpolationParameterControl_Changed(object sender, RoutedEventArgs e)
        {
            // Persist changes when the user leaves a field or chooses a different interpolation panel.
            PersistInterpolationSettingsFromUi();
        }

        /// <summary>
        /// Only an explicit false hides soundings. A missing checkbox, a checked box, an
        /// indeterminate (null) state or any exception all return true.
        /// </summary>
        private bool ShouldShowSoundings()
        {
            try
            {
                return ShowSoundingsCheck == null || ShowSoundingsCheck.IsChecked != false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Same rule as ShouldShowSoundings, applied to the inversion-position checkbox.
        /// </summary>
        private bool ShouldShowInversionPositions()
        {
            try
            {
                return ShowInversionPositionsCheck == null || ShowInversionPositionsCheck.IsChecked != false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// True only when a heat-map layer exists (the passed one, otherwise the current field) and
        /// its target opacity is above zero. An unchecked visibility box or a slider at 0 both give
        /// false.
        /// </summary>
        private bool ShouldUseHeatmapOverlayStyle(ILayer activeHeatmapLayer = null)
        {
            try
            {
                return (activeHeatmapLayer ?? _heatmapLayer) != null && GetHeatmapTargetOpacity() > 0f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches by reference, so a different layer object that compares equal is not found.
        /// Returns -1 when the layer is absent.
        /// </summary>
        private static int FindLayerIndex(Mapsui.Map map, ILayer layer)
        {
            for (int i = 0; i < map.Layers.Count; i++)
            {
                if (ReferenceEquals(map.Layers[i], layer))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Layers that are not in the map are ignored. The target is clamped into the current index
        /// range: with 4 layers, a target of 7 becomes 3 and a target of -2 becomes 0.
        /// </summary>
        private static void MoveLayer(Mapsui.Map map, ILayer layer, int targetIndex)
        {
            int currentIndex = FindLayerIndex(map, layer);
            if (currentIndex < 0)
                return;

            int safeIndex = Math.Clamp(targetIndex, 0, Math.Max(0, map.Layers.Count - 1));
            // No move is made when the layer already sits at the clamped index.
            if (currentIndex == safeIndex)
                return;

            map.Layers.Move(safeIndex, layer);
        }

        /// <summary>
        /// Builds the wanted bottom-to-top order of overlays: heat-map, stations, inversion points,
        /// route, profile overlays, then live GPS. Only layers currently in the map are included.
        /// </summary>
        private void EnsureMapOverlayOrdering(ILayer activeHeatmapLayer = null)
        {
            try
            {
                var map = _mapControl?.Map;
                if (map == null)
                    return;

                var desiredStack = new List<ILayer>();
                var heatmapLayer = activeHeatmapLayer ?? _heatmapLayer;

                if (heatmapLayer != null && map.Layers.Contains(heatmapLayer))
                    desiredStack.Add(heatmapLayer);

                if (_stationsLayer != null && map.Layers.Contains(_stationsLayer) && !desiredStack.Contains(_stationsLayer))
                    desiredStack.Add(_stationsLayer);

                if (_inversionPointsLayer != null && map.Layers.Contains(_inversionPointsLayer) && !desiredStack.Contains(_inversionPointsLayer))
                    desiredStack.Add(_inversionPointsLayer);

                if (_routeLayer != null && map.Layers.Contains(_routeLayer))
                    desiredStack.Add(_routeLayer);

                foreach (var overlay in _profileOverlayLayers.Values)
                {
                    if (map.Layers.Contains(overlay) && !desiredStack.Contains(overlay))
                        desiredStack.Add(overlay);
                }

                if (_liveGpsLayer != null && map.Layers.Contains(_liveGpsLayer) && !desiredStack.Contains(_liveGpsLayer))
                    desiredStack.Add(_liveGpsLayer);

                // With zero or one overlay present, there is nothing to order relative to anything
                // else.
                if (desiredStack.Count <= 1)
                    return;

                // The block is anchored at the lowest index any overlay currently holds, so layers
                // below it, such as a base map, stay underneath.
                int minExistingIndex = desiredStack
                    .Select(layer => FindLayerIndex(map, layer))
                    .Where(index => index >= 0)
                    .DefaultIfEmpty(-1)
                    .Min();

                if (minExistingIndex < 0)
                    return;

                // Each overlay is moved to consecutive slots from the anchor. Example: [Base,
                // Stations, Heatmap, Route] gives the stack [Heatmap, Stations, Route] and anchor
                // 1. Heatmap moves to 1, giving [Base, Heatmap, Stations, Route], and the other
                // two already sit at 2 and 3.
                for (int i = 0; i < desiredStack.Count; i++)
                {
                    MoveLayer(map, desiredStack[i], minExistingIndex + i);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Synchronizes pick dots (soundings) and model inversion-position dots with the map.
        /// </summary>
        private void ApplyPointLayersVisualState(bool refreshMap = true, ILayer activeHeatmapLayer = null)
        {
            // Stations are updated first, then the model overlay with its refresh deferred, so
            // this method refreshes the map at most once.
            try
            {
                ApplyStationsLayerState();
                ApplyModelPositionsOverlayState(refreshMap: false, activeHeatmapLayer: activeHeatmapLayer);

                if (refreshMap)
                    _mapControl?.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Visibility is set through both Enabled and Opacity, so a hidden layer neither draws nor
        /// keeps a partial alpha. DataHasChanged then marks the layer for redrawing with the new
        /// state.
        /// </summary>
        private void ApplyStationsLayerState()
        {
            try
            {
                if (_stationsLayer == null)
                    return;

                bool showSoundings = ShouldShowSoundings();
                _stationsLayer.Enabled = showSoundings;
                _stationsLayer.Opacity = showSoundings ? 1f : 0f;
                _stationsLayer.DataHasChanged();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the inversion-point layer to the map if it is missing, applies its style and the
        /// checkbox visibility, then restores overlay stacking. The stacking step is needed because
        /// a newly added layer is appended after the others.
        /// </summary>
        private void ApplyModelPositionsOverlayState(bool refreshMap = true, ILayer activeHeatmapLayer = null)
        {
            try
            {
                var map = _mapControl?.Map;
                if (map == null || _inversionPointsLayer == null)
                    return;

                bool showInversionPositions = ShouldShowInversionPositions();

                if (!map.Layers.Contains(_inversionPointsLayer))
                    map.Layers.Add(_inversionPointsLayer);

                // A new style object is assigned on every call, so any other style set on this
                // layer is replaced by small white ellipses with no outline.
                _inversionPointsLayer.Style = new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    SymbolScale = 0.10,
                    Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(255, 255, 255, 255)),
                    Outline = null
                };

                _inversionPointsLayer.Enabled = showInversionPositions;
                _inversionPointsLayer.Opacity = showInversionPositions ? 1f : 0f;
                _inversionPointsLayer.DataHasChanged();

                // The active heat-map is passed through so that ordering can use a layer not yet
                // stored in _heatmapLayer.
                EnsureMapOverlayOrdering(activeHeatmapLayer);

                if (refreshMap)
                    _mapControl.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves only the current in-memory user settings to project DB.
        /// This prevents clobbering unrelated in-memory fields by reloading from DB.
        /// </summary>
        private void SaveUserSettingsSafe()
        {
            try
            {
                // Primary path for this modal; DB write is optional but useful for cross-process consistency.
                try { _ = _db.SaveUserSettingsAsync(UserSettings.Instance); } catch { }

                // The main window's save runs as well, but only when the application's main window
                // is a MainWindow.
                if (Application.Current?.MainWindow is MainWindow mw)
                    mw.SaveUserSettings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps the PNG bytes and extent in one raster feature whose style opacity is fixed at 1.
        /// The visibility controls in this file adjust layer-level Opacity instead.
        /// </summary>
        private static Mapsui.Providers.IProvider CreateHeatmapDataSource(byte[] pngBytes, Mapsui.MRect extent)
        {
            var feature = new RasterFeature(new MRaster(pngBytes, extent));
            feature.Styles.Add(new RasterStyle { Opacity = 1f });
            return new Mapsui.Providers.MemoryProvider(feature);
        }

        private static Mapsui.Layers.ImageLayer CreateHeatmapImageLayer(Mapsui.Providers.IProvider dataSource)
        {
            return new Mapsui.Layers.ImageLayer("Heatmap") { DataSource = dataSource };
        }

        /// <summary>
        /// Swaps the image on an existing layer by replacing its data source. A null layer is
        /// ignored.
        /// </summary>
        private static void UpdateHeatmapLayerImage(Mapsui.Layers.ImageLayer layer, Mapsui.Providers.IProvider dataSource)
        {
            if (layer == null)
                return;
            layer.DataSource = dataSource;
        }

        private float GetHeatmapTargetOpacity()
        {
            float target = 1f;
            try
            {
                // An unchecked visibility box returns 0 regardless of the slider. Otherwise the
                // slider's percent becomes a fraction, so 65 gives 0.65. With no slider, the
                // result stays 1.
                if (HeatmapVisibleCheck != null && HeatmapVisibleCheck.IsChecked == false)
                    return 0f;
                if (HeatmapOpacitySlider != null)
                    target = (float)(HeatmapOpacitySlider.Value / 100.0);
            }
            catch
            {
            }
            return target;
        }

        /// <summary>
        /// Applies heat-map raster visibility from the visibility checkbox and opacity slider.
        /// </summary>
        private void ApplyHeatmapLayerVisualState(Mapsui.Layers.BaseLayer layer)
        {
            // Enabled follows the opacity, so a slider at 0 stops the layer from rendering instead
            // of drawing it fully transparent.
            if (layer == null)
                return;

            float target = GetHeatmapTargetOpacity();
            layer.Opacity = target;
            layer.Enabled = target > 0f;
        }
        /// <summary>
        /// Forces one render pass of a heat-map layer before it is shown. A layer not yet in the
        /// map is added enabled at opacity 0, rendered, then removed again.
        /// </summary>
        private void PrewarmHeatmapLayer(Mapsui.Layers.ImageLayer layer)
        {
            if (layer == null || _mapControl?.Map == null)
                return;

            var map = _mapControl.Map;
            bool wasInMap = map.Layers.Contains(layer);

            var baseLayer = layer as Mapsui.Layers.BaseLayer;
            // These defaults apply when the layer is not a BaseLayer; in that case nothing is
            // changed or restored.
            double previousOpacity = baseLayer?.Opacity ?? 1.0;
            bool previousEnabled = baseLayer?.Enabled ?? true;

            try
            {
                if (!wasInMap)
                {
                    if (baseLayer != null)
                    {
                        baseLayer.Enabled = true;
                        baseLayer.Opacity = 0.0;
                    }
                    map.Layers.Add(layer);
                }

                _mapControl.Refresh();
                // The dispatcher is pumped so that render work queued by Refresh can run while the
                // layer is still in the map.
                PumpRenderQueue();
            }
            catch
            {
            }
            finally
            {
                if (!wasInMap)
                {
                    // Removal and the restore of the captured Enabled and Opacity happen in
                    // finally, so they run even when rendering throws. The restore also applies to
                    // a layer that was already in the map.
                    try { map.Layers.Remove(layer); } catch { }
                }

                if (baseLayer != null)
                {
                    baseLayer.Enabled = previousEnabled;
                    baseLayer.Opacity = previousOpacity;
                }
            }
        }

        /// <summary>
        /// Runs a nested dispatcher loop on the calling thread until a callback queued at Render
        /// priority executes. Pending work at Render or higher priority is processed before the
        /// callback, so this belongs on the UI thread.
        /// </summary>
        private static void PumpRenderQueue()
        {
            try
            {
                var frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render,
                    new DispatcherOperationCallback(_ => { frame.Continue = false; return null; }), null);
                Dispatcher.PushFrame(frame);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Evicts a layer from both heatmap caches so the next fetch regenerates it fresh.
        /// </summary>
        private void RemoveLayerFromCache(int layerIndex)
        {
            // The two caches are locked separately, and each removal has its own try, so a failure
            // on the composited cache still lets the scalar entry be evicted. Evicting an index
            // that is not cached does nothing.
            HeatmapCacheEntry removed = null;
            try
            {
                lock (_heatmapCache)
                {
                    if (_heatmapCache.TryGetValue(layerIndex, out removed))
                        _heatmapCache.Remove(layerIndex);
                }
            }
            catch { }
            try
            {
                lock (_heatmapScalarCache)
                    _heatmapScalarCache.Remove(layerIndex);
            }
            catch { }
        }

        /// <summary>
        /// Removes the heat-map image layer while keeping stations/model-position overlays intact.
        /// </summary>
        private void ClearHeatmapFromMap()
        {
            try
            {
                if (_heatmapLayer != null)
                {
                    // Removing the layer and clearing the field means later visibility handlers
                    // find no heat-map to toggle.
                    _mapControl?.Map?.Layers?.Remove(_heatmapLayer);
                    _heatmapLayer = null;
                }
            }
            catch { }
            // Point layers are reapplied without a refresh, so the map redraws only when a later
            // call refreshes it.
            ApplyPointLayersVisualState(false);
        }

        /// <summary>
        /// Profile overlays are keyed by name case-insensitively, so "Line1" and "LINE1" refer to
        /// the same overlay.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, WritableLayer> _profileOverlayLayers =
            new System.Collections.Generic.Dictionary<string, WritableLayer>(StringComparer.OrdinalIgnoreCase);
        private readonly List<MPoint> _routePoints = new List<MPoint>();
        private readonly List<MPoint> _stationPoints = new List<MPoint>();
        private readonly List<(double lat, double lon)> _routePointsWgs84 = new List<(double lat, double lon)>();
        private readonly TimeSpan _heatmapFadeDuration = TimeSpan.FromMilliseconds(500);
        private List<InversionModel> _inversionModels = new List<InversionModel>();
        private string _utmZoneLetter = "N";
        /// <summary>
        /// Holds the layers removed by the hide-others checkbox, in the order they had in the map,
        /// so they can be reinserted when the box is cleared.
        /// </summary>
        private List<ILayer> _hiddenLayers = new List<ILayer>();
        // layerIndex -> in-memory composited heatmap
        private readonly Dictionary<int, HeatmapCacheEntry> _heatmapCache = new Dictionary<int, HeatmapCacheEntry>();
        // (layerIndex -> pure scalar layer to resistivity image for interpolation input).
        private readonly Dictionary<int, HeatmapScalarCacheEntry> _heatmapScalarCache = new Dictionary<int, HeatmapScalarCacheEntry>();
        // layerIndex -> cumulative average depth (meters) of the layer center across models
        private readonly Dictionary<int, double> _layerCenterDepths = new Dictionary<int, double>();
        // Ensures only one heat-map generation task runs at a time (main + background stepping).
        private readonly SemaphoreSlim _heatmapGenerationGate = new SemaphoreSlim(1, 1);
        private readonly LatLngUTMConverter _utmConverter = new("WGS 84");

        /// <summary>
        /// Both services are required; a null for either throws ArgumentNullException.
        /// InitializeComponent must run before any named control is used, and the map control is
        /// created before CreateMapContextMenu and InitializeMap are called.
        /// </summary>
        public VisualizationWindow(TEMDataBaseService db, TEMProjectService project)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _mapProviderManager = new MapProviders.MapProviderManager();

            InitializeComponent();

            // Sync dot size / interpolation color ramp when shell status bar changes (MainWindow bus).
            PlotDisplaySettingsBus.SettingsChanged += OnPlotDisplaySettingsChanged;

            // Interpolation UI is lazily configured once UI controls and project binding are ready.
            _interpolationSettingsReady = false;
            // Readiness is cleared just before this call, so any persistence triggered while the
            // controls are being filled is ignored unless forced.
            ApplyInterpolationSettingsFromUserPreferences();
            try { EnsureMapColorbarInitialized(); } catch { }

            _mapControl = new MapControl();
            CreateMapContextMenu();
            MapHostGrid.Children.Add(_mapControl);
            // Registering with handledEventsToo set to true lets Map_MouseLeftButtonDown receive
            // clicks even when the map control has marked the event handled.
            try { _mapControl.AddHandler(UIElement.MouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler(Map_MouseLeftButtonDown), true); } catch { }

            InitializeMap();
            // Subscribe to global basemap provider changes and apply current selection
            try
            {
                Helper.MapProviderBus.ProviderChanged += OnGlobalProviderChanged;
                var cur = Helper.MapProviderBus.Current;
                // A basemap already chosen on the bus is applied at once; later changes arrive
                // through OnGlobalProviderChanged.
                if (cur.HasValue)
                {
                    SetBaseMapProvider(cur.Value.Item1, cur.Value.Item2);
                }
            }
            catch
            {
            }

            // Start loading profiles.
            LoadProfilesAsync();

            // Keep the cached inversion models in sync with the passed-in list.
            _inversionModels = _project.InversionModels?.ToList() ?? new List<InversionModel>();

            // Populate dropdown
            PopulateInversionDropdown();

            // Apply initial point-layer state.
            ApplyPointLayersVisualState(refreshMap: false);

            // Compute and display depths for initial layer selection
            ComputeLayerCenterDepths();

            // Add a simple chip UI as a first overlay for legend (MapControl may not support Legend directly)
            AddLegendOverlay();

            // Verify interpolation UI state after the window is loaded (UI elements are available then).
            try { Loaded += VisualizationWindow_Loaded; } catch { }

            // Wire interpolation control event handlers.
            try
            {
                if (InterpolationMethodBox != null) InterpolationMethodBox.SelectionChanged += InterpolationMethodBox_SelectionChanged;
                if (UseLogTransformCheck != null)
                {
                    UseLogTransformCheck.Checked += UseLogTransformCheck_Changed;
                    UseLogTransformCheck.Unchecked += UseLogTransformCheck_Changed;
                }

                // Persist parameter controls when the user leaves a target field.
                foreach (var p in new TextBox?[] { IdwPowerBox, IdwRadiusBox, IdwMinNeighboursBox, IdwKmaxBox, GridResolutionBox, (FindName("KrigingRadiusBox") as TextBox), KrigingMinNeighboursBox, KrigingKMaxBox })
                {
                    if (p != null) p.LostFocus += InterpolationParameterControl_Changed;
                }

                Closing += VisualizationWindow_Closing;
            }
            catch { }

            // Populate layer slider based on selected model thickness using integer layer indices starting at 1
            try
            {
                // The layer count is the largest Resistivity or Thickness length across all
                // models. It falls back to 20 when no model has either array and is limited to the
                // range 1 to 200. Example: models with 5 resistivities and 4 thicknesses give
                // items "1" to "5".
                int maxLayers = 0;
                if (_project?.InversionModels != null && _project.InversionModels.Count > 0)
                {
                    foreach (var mm in _project.InversionModels)
                    {
                        if (mm.Resistivity != null) maxLayers = Math.Max(maxLayers, mm.Resistivity.Length);
                        if (mm.Thickness != null) maxLayers = Math.Max(maxLayers, mm.Thickness.Length);
                    }
                }
                if (maxLayers <= 0) maxLayers = 20;
                maxLayers = Math.Min(200, Math.Max(1, maxLayers));

                var items = Enumerable.Range(1, maxLayers).Select(i => i.ToString()).ToList();
                // suppress initial selection events while populating
                _suppressLayerDropdownEvent = true;
                try
                {
                    // The suppression flag is held while ItemsSource and SelectedIndex change, so
                    // the initial selection does not start heat-map generation. The finally block
                    // resets the flag even if population throws.
                    LayerDropdown.ItemsSource = items;
                    LayerDropdown.SelectedIndex = 0;
                    ComputeLayerCenterDepths(); // Compute depths for all layers
                }
                finally
                {
                    _suppressLayerDropdownEvent = false;
                }
            }
            catch { }

            // disable layer controls until a heat-map is visible
            try { SetLayerControlsEnabled(false); } catch { }
        }

        /// <summary>
        /// When the user changes the selected layer, update the heatmap using current IDW parameters.
        /// </summary>
        private void LayerDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Diagnostic trace
                Console.WriteLine($"[DEBUG] LayerDropdown_SelectionChanged enter suppress={_suppressLayerDropdownEvent}");
                // Programmatic selection changes set the suppression flag and return here. A
                // disabled dropdown also returns, which keeps layer stepping inactive until the
                // layer controls are enabled.
                if (_suppressLayerDropdownEvent)
                {
                    Console.WriteLine("[DEBUG] Selection change suppressed");
                    return;
                }
                if (LayerDropdown == null || !LayerDropdown.IsEnabled) return;
                // The dropdown index is 0-based while the label shows 1-based numbers, so index 0
                // is shown as "1".
                int selected = LayerDropdown.SelectedIndex + 1;
                if (LayerIndexText != null) LayerIndexText.Text = selected.ToString();

                // Update depth display for selected layer
                try
                {
                    var sel0 = Math.Max(0, LayerDropdown.SelectedIndex);
                    double depth = double.NaN;
                    // Depth comes from _layerCenterDepths keyed by the 0-based index. It falls
                    // back to a fresh average when the entry is missing or NaN, and a NaN result
                    // is shown as N/A.
                    if (_layerCenterDepths != null && _layerCenterDepths.ContainsKey(sel0)) depth = _layerCenterDepths[sel0];
                    if (double.IsNaN(depth)) depth = ComputeAverageLayerCenterDepth(sel0);
                    Console.WriteLine($"[DEBUG] SelectionChanged sel0={sel0} depth={depth}");
                    LayerDepthText.Text = double.IsNaN(depth) ? "Layer Depth (center): N/A" : $"Layer Depth (center): {depth:F2} m";
                }
                catch { }

                // obtain plotting params
                var (idwPower2, idwRadius2, idwMinNeighbors2, idwMaxNeighbors2, idwGridResolution2, idwOutputSrid2) = ParseIdwParameters();
                // keep local names consistent with other usages
                double idwPower = idwPower2;
                double idwRadius = idwRadius2;
                int idwMinNeighbors = idwMinNeighbors2;
                int idwMaxNeighbors = idwMaxNeighbors2;
                double idwGridResolution = idwGridResolution2;
                int idwOutputSrid = idwOutputSrid2;

                // Use selected layer (0-based index for projects: 1-based UI -> 0-based internal)
                int selLayer = Math.Max(0, (LayerDropdown.SelectedIndex));

                // If cached, use it. Otherwise generate and cache.
                bool ok = false;
                // A cached entry is reused whatever the current parameters are, so changed IDW
                // values take effect for a layer only after RemoveLayerFromCache evicts it. An
                // uncached layer is generated with the parameters parsed above.
                if (_heatmapCache.ContainsKey(selLayer))
                {
                    AddCachedHeatmapToMap(selLayer);
                    ok = true;
                }
                else
                {
                    ok = GenerateAndAddHeatmapLayer(selLayer, idwOutputSrid, idwPower, idwRadius, idwMinNeighbors, idwMaxNeighbors, idwGridResolution);
                }
                // If the heat-map was not generated successfully, remove any leftover heat-map layer
                if (!ok)
                {
                    // A failed generation removes any heat-map left from a previous layer, so the
                    // map does not show one layer's image under another layer's label.
                    ClearHeatmapFromMap();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Steps back one layer and stops at the first. The selection is set with events
        /// suppressed, then the handler is called directly after the flag is cleared. Generation
        /// therefore runs once per click, and only when the dropdown is enabled.
        /// </summary>
        private void PrevLayerBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LayerDropdown == null) return;
                int newSel = Math.Max(0, LayerDropdown.SelectedIndex - 1);
                // suppress the selection-changed handler while we modify the selection
                _suppressLayerDropdownEvent = true;
                try { LayerDropdown.SelectedIndex = newSel; } finally { _suppressLayerDropdownEvent = false; }
                Console.WriteLine($"[DEBUG] Prev clicked -> sel={newSel} suppress now={_suppressLayerDropdownEvent}");
                // if the control is enabled here, invoke the handler so the UI logic runs even if
                // the dropdown temporarily had IsEnabled=false during the property change.
                if (LayerDropdown?.IsEnabled == true)
                {
                    try { LayerDropdown_SelectionChanged(LayerDropdown, null!); } catch (Exception ex) { Console.WriteLine($"[DEBUG] Prev->SelectionChanged failed: {ex.Message}"); }
                }
                // The labels are updated here as well, so they change even when the dropdown is
                // disabled and the handler returned early.
                try
                {
                    if (LayerIndexText != null) LayerIndexText.Text = (newSel + 1).ToString();
                    if (LayerDepthText != null)
                    {
                        double depth = double.NaN;
                        if (_layerCenterDepths != null && _layerCenterDepths.ContainsKey(newSel)) depth = _layerCenterDepths[newSel];
                        if (double.IsNaN(depth)) depth = ComputeAverageLayerCenterDepth(newSel);
                        Console.WriteLine($"[DEBUG] Prev explicit update sel={newSel} depth={depth}");
                        LayerDepthText.Text = double.IsNaN(depth) ? "Layer Depth (center): N/A" : $"Layer Depth (center): {depth:F2} m";
                    }
                }
                catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Steps forward one layer, clamped to the last item. It uses the same suppress-then-invoke
        /// sequence and label update as PrevLayerBtn_Click.
        /// </summary>
        private void NextLayerBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LayerDropdown == null) return;
                // Clamp to the number of items in the dropdown to avoid off-by-one errors
                int newSel = Math.Min(LayerDropdown.Items.Count - 1, LayerDropdown.SelectedIndex + 1);
                _suppressLayerDropdownEvent = true;
                try { LayerDropdown.SelectedIndex = newSel; } finally { _suppressLayerDropdownEvent = false; }
                Console.WriteLine($"[DEBUG] Next clicked -> sel={newSel} suppress now={_suppressLayerDropdownEvent}");
                if (LayerDropdown?.IsEnabled == true)
                {
                    try { LayerDropdown_SelectionChanged(LayerDropdown, null!); } catch (Exception ex) { Console.WriteLine($"[DEBUG] Next->SelectionChanged failed: {ex.Message}"); }
                }
                try
                {
                    if (LayerIndexText != null) LayerIndexText.Text = (newSel + 1).ToString();
                    if (LayerDepthText != null)
                    {
                        double depth = double.NaN;
                        if (_layerCenterDepths != null && _layerCenterDepths.ContainsKey(newSel)) depth = _layerCenterDepths[newSel];
                        if (double.IsNaN(depth)) depth = ComputeAverageLayerCenterDepth(newSel);
                        Console.WriteLine($"[DEBUG] Next explicit update sel={newSel} depth={depth}");
                        LayerDepthText.Text = double.IsNaN(depth) ? "Layer Depth (center): N/A" : $"Layer Depth (center): {depth:F2} m";
                    }
                }
                catch { }
            }
            catch
            {
            }
        }

        private void HeatmapVisibleCheck_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Acts only when a heat-map layer exists. The opacity comes from the slider and is
                // clamped to the range 0 to 1. The layer is enabled here even when that opacity is
                // 0, unlike ApplyHeatmapLayerVisualState.
                if (_heatmapLayer is Mapsui.Layers.BaseLayer baseLayer)
                {
                    baseLayer.Enabled = true;
                    // Apply current heat-map opacity (slider may have been changed while hidden)
                    float desired = 1.0f;
                    try { if (HeatmapOpacitySlider != null) desired = (float)(HeatmapOpacitySlider.Value / 100.0); } catch { }
                    baseLayer.Opacity = (double)Math.Clamp(desired, 0f, 1f);
                    baseLayer.DataHasChanged();

                    // ensure point overlays (stations/inversion positions) stay on top after visibility toggles
                    ApplyPointLayersVisualState(refreshMap: false);
                    _mapControl.Refresh();
                }
            }
            catch
            {
            }
        }

        private void HeatmapVisibleCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The layer is hidden through both Enabled and Opacity but stays in the map and in
                // _heatmapLayer, so checking the box again shows it without regeneration.
                if (_heatmapLayer is Mapsui.Layers.BaseLayer baseLayer)
                {
                    // Disable and hide the heat-map layer.
                    baseLayer.Enabled = false;
                    baseLayer.Opacity = 0;
                    baseLayer.DataHasChanged();

                    ApplyPointLayersVisualState(refreshMap: false);
                    _mapControl.Refresh();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every layer except the heat-map, the stations and, when inversion positions are
        /// shown, the inversion-point layer, and stores the removed layers for later restoration.
        /// </summary>
        private void HideOtherLayersCheck_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var map = _mapControl.Map;
                if (map == null) return;
                _hiddenLayers.Clear();

                bool keepModelOverlay = ShouldShowInversionPositions();

                // The query is copied with ToList because the layer collection is modified inside
                // the loop.
                foreach (var layer in map.Layers.Where(l => !ReferenceEquals(l, _heatmapLayer) && !ReferenceEquals(l, _stationsLayer) && !(keepModelOverlay && ReferenceEquals(l, _inversionPointsLayer))).ToList())
                {
                    _hiddenLayers.Add(layer);
                    try { map.Layers.Remove(layer); } catch { }
                }
                EnsureMapOverlayOrdering();
                _mapControl.Refresh();
            }
            catch
            {
            }
        }

        private void HideOtherLayersCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                var map = _mapControl.Map;
                if (map == null) return;
                int insertIndex = 0;
                // Layers already in the map are skipped without advancing insertIndex, so the next
                // restored layer takes that slot instead.
                foreach (var layer in _hiddenLayers)
                {
                    // Restored layers are inserted at the bottom in their original order. Ordering
                    // then keeps the overlays above them.
                    if (!map.Layers.Contains(layer)) map.Layers.Insert(insertIndex++, layer);
                }
                _hiddenLayers.Clear();
                EnsureMapOverlayOrdering();
                _mapControl.Refresh();
            }
            catch
            {
            }
        }
    }
}
