/*
 * Ties a map control's lifetime to whichever host view model is bound to it. Each time the Host
 * property changes, the old Wiring is disposed and a new one is built only for a
 * MapDisplayHostViewModel. The Wiring subscribes to the host's data and display events and to the
 * control's pointer events, and undoes every subscription in Dispose. Host events may arrive on
 * any thread, so each handler that touches the map sends its work through OnUiThread. Pointer
 * input goes the other way: wheel steps go to the host, drags pan the viewport, and every move
 * reports a hover position in degrees.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Extensions;
using Mapsui.Manipulations;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Presentation.ViewModels;
using TEMImage.Features.Map.Service;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.Map.Presentation.Infrastructure;

/// <summary>
/// Joins a <see cref="MapControl"/> to its <see cref="MapDisplayHostViewModel"/>: the view model's
/// basemap, station and live GPS requests become Mapsui layers and overlay positions, and the
/// control's wheel, drag and hover go back to the view model. Everything on the map is in
/// spherical mercator (EPSG:3857); projected positions are transformed into it.
/// </summary>
public static class MapWire
{
    /// <summary>
    /// EPSG code of the map's own system; positions already in it pass through ToWorld unchanged.
    /// </summary>
    private const int WebMercator = 3857;
    private const string StationsLayerName = "Stations";
    /// <summary>
    /// Names every basemap layer, so a newly chosen basemap can find and remove the previous one
    /// without touching the station layer.
    /// </summary>
    private const string BasemapLayerPrefix = "Basemap:";

    /// <summary>
    /// Typed as object so anything can be bound; only a MapDisplayHostViewModel gets wired, and any
    /// other value, null included, just tears down the current wiring.
    /// </summary>
    public static readonly AttachedProperty<object?> HostProperty =
        AvaloniaProperty.RegisterAttached<MapControl, object?>("Host", typeof(MapWire));

    /// <summary>
    /// Read each time the live GPS position changes, so it can be set or replaced after the host
    /// without rewiring; while it is unset, the host's coordinate is still updated.
    /// </summary>
    internal static readonly AttachedProperty<LiveGpsMapOverlay?> LiveGpsOverlayProperty =
        AvaloniaProperty.RegisterAttached<MapControl, LiveGpsMapOverlay?>("LiveGpsOverlay", typeof(MapWire));

    /// <summary>
    /// Holds the control's current Wiring, so the next host change can find and dispose it.
    /// </summary>
    private static readonly AttachedProperty<Wiring?> WiringProperty =
        AvaloniaProperty.RegisterAttached<MapControl, Wiring?>("Wiring", typeof(MapWire));

    static MapWire()
    {
        HostProperty.Changed.AddClassHandler<MapControl>((control, e) =>
        {
            // Disposing first unhooks the old host's events and removes its station layer, so two
            // wirings never drive one control.
            control.GetValue(WiringProperty)?.Dispose();
            control.SetValue(WiringProperty,
                e.NewValue is MapDisplayHostViewModel host ? new Wiring(control, host) : null);
        });
    }

    public static object? GetHost(MapControl control) => control.GetValue(HostProperty);

    public static void SetHost(MapControl control, object? value) => control.SetValue(HostProperty, value);

    internal static LiveGpsMapOverlay? GetLiveGpsOverlay(MapControl control) => control.GetValue(LiveGpsOverlayProperty);

    internal static void SetLiveGpsOverlay(MapControl control, LiveGpsMapOverlay? value) =>
        control.SetValue(LiveGpsOverlayProperty, value);

    /// <summary>A position in the map's world (spherical mercator) from one in the given EPSG system.</summary>
    internal static (double X, double Y) ToWorld(double x, double y, int epsg)
    {
        if (epsg == WebMercator)
            return (x, y);
        // EPSG 4326 is taken to be longitude and latitude already; any other code is transformed
        // to lat/lng, and the first component of the result is used as longitude.
        var (lon, lat) = epsg == 4326 ? (x, y) : new CoordinateTransform(CoordinateTransform.EPSG(epsg), CoordinateTransform.LatLng).Transform(x, y);
        // Projects degrees onto the mercator plane in metres; for example, longitude 0 and
        // latitude 0 become (0, 0).
        return SphericalMercator.FromLonLat(lon, lat);
    }

    private sealed class Wiring : IDisposable
    {
        private readonly MapControl _control;
        private readonly MapDisplayHostViewModel _host;
        /// <summary>
        /// One station layer per wiring: it is added in the constructor and removed in Dispose.
        /// </summary>
        private readonly MemoryLayer _stations = new(StationsLayerName) { Style = StationStyle() };
        private readonly BaseMapLayerFactory _basemaps = new();
        /// <summary>
        /// Null while no button is pressed. During a drag it is moved to each new pointer position,
        /// so every pan step is measured from the previous move rather than from the press.
        /// </summary>
        private Point? _dragFrom;

        public Wiring(MapControl control, MapDisplayHostViewModel host)
        {
            _control = control;
            _host = host;
            control.Map.Layers.Add(_stations);
            host.Data.CoordinatesReplaced += OnCoordinatesReplaced;
            host.Data.LiveCursorGpsChanged += OnLiveCursorGpsChanged;
            host.Data.ZoomToUtmExtentRequested += OnZoomToExtent;
            host.Data.BaseMapRequested += OnBaseMapRequested;
            host.Data.RefreshRequested += OnRefreshRequested;
            host.Display.ZoomToUtmExtentRequested += OnZoomToExtent;
            host.Display.ZoomInRequested += OnZoomIn;
            host.Display.ZoomOutRequested += OnZoomOut;
            host.Display.ZoomAtRequested += OnZoomAt;
            control.PointerWheelChanged += OnPointerWheelChanged;
            control.PointerPressed += OnPointerPressed;
            control.PointerMoved += OnPointerMoved;
            control.PointerReleased += OnPointerReleased;
            // ToList takes a snapshot of the current coordinates, and passing true fits the
            // viewport to them. The basemap call comes after the subscriptions above, so any
            // BaseMapRequested it raises reaches this wiring.
            OnCoordinatesReplaced(host.Data.Coordinates.ToList(), true);
            host.Data.ReapplySelectedBaseMap();
        }

        private static SymbolStyle StationStyle() => new()
        {
            SymbolType = SymbolType.Ellipse,
            SymbolScale = 0.4,
            Fill = new Brush(Color.FromArgb(255, 220, 40, 40)),
            Outline = new Pen(Color.White, 1),
        };

        /// <summary>
        /// Runs inline on the UI thread and otherwise posts the action to it. A posted action runs
        /// later, so the map may not have changed yet when a handler returns.
        /// </summary>
        private static void OnUiThread(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
                action();
            else
                Dispatcher.UIThread.Post(action);
        }

        private void OnCoordinatesReplaced(IReadOnlyList<PostProcessedCoordinate> coordinates, bool refreshViewport)
        {
            // Drops coordinates with an EPSG code of 0 or less, or with NaN or infinite positions.
            // The projection runs on the calling thread, and only the layer swap goes to the UI
            // thread.
            var features = coordinates
                .Where(c => c.EPSG > 0 && double.IsFinite(c.UtmX) && double.IsFinite(c.UtmY))
                .Select(c => (IFeature)new PointFeature(ToWorld(c.UtmX, c.UtmY, c.EPSG)))
                .ToList();
            OnUiThread(() =>
            {
                _stations.Features = features;
                _stations.FeaturesWereModified();
                // The extent is null when no station survived the filter, and then the zoom is
                // skipped. The margin is 10% of the longer side plus 50 on each side: a 2000 by
                // 1000 extent grows by 250, and a single station still gets a 100 by 100 box.
                if (refreshViewport && _stations.Extent is { } extent)
                    _control.Map.Navigator.ZoomToBox(extent.Grow(Math.Max(extent.Width, extent.Height) * 0.1 + 50));
                _control.Refresh();
            });
        }

        private void OnLiveCursorGpsChanged(double? x, double? y, int? epsg)
        {
            OnUiThread(() =>
            {
                var overlay = GetLiveGpsOverlay(_control);
                // If any of the three values is missing, the live position is cleared from both
                // the overlay and the host.
                if (x is not { } px || y is not { } py || epsg is not { } code)
                {
                    overlay?.Clear();
                    _host.ClearLiveGpsCoordinate();
                    return;
                }
                var (worldX, worldY) = ToWorld(px, py, code);
                overlay?.UpdateWorld(worldX, worldY);
                // Converting back from the world position means the host always receives degrees,
                // whatever system the input used.
                var (lon, lat) = SphericalMercator.ToLonLat(worldX, worldY);
                _host.SetLiveGpsCoordinate(lat, lon);
            });
        }

        private void OnZoomToExtent(double minX, double minY, double maxX, double maxY, int epsg)
        {
            // The corners are projected separately and then reordered with Min and Max, so the box
            // stays valid even if the projection swaps their order.
            var (x1, y1) = ToWorld(minX, minY, epsg);
            var (x2, y2) = ToWorld(maxX, maxY, epsg);
            OnUiThread(() => _control.Map.Navigator.ZoomToBox(
                new MRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2))));
        }

        private void OnBaseMapRequested(BaseMapOption option)
        {
            OnUiThread(() =>
            {
                try
                {
                    // The layer is created before the old basemap is removed, so if CreateLayer
                    // throws, the current basemap stays and only the failure is reported.
                    // Exceptions of other types are not caught here.
                    var layer = _basemaps.CreateLayer(option);
                    layer.Name = BasemapLayerPrefix + option.Name;
                    _control.Map.Layers.Remove(l => l.Name.StartsWith(BasemapLayerPrefix, StringComparison.Ordinal));
                    // Index 0 draws the basemap beneath the station layer and every other layer.
                    _control.Map.Layers.Insert(0, layer);
                    _host.Data.NotifyBaseMapLoaded(option.Name);
                    _control.Refresh();
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or UriFormatException)
                {
                    _host.Data.NotifyBaseMapLoadFailed(option.Name, ex.Message);
                }
            });
        }

        private void OnRefreshRequested() => OnUiThread(_control.Refresh);

        private void OnZoomIn() => OnUiThread(() => _control.Map.Navigator.ZoomIn());

        private void OnZoomOut() => OnUiThread(() => _control.Map.Navigator.ZoomOut());

        /// <summary>
        /// Dividing the resolution zooms in for factors above 1 (a factor of 2 halves the metres
        /// per pixel) and keeps the given screen point fixed.
        /// </summary>
        private void OnZoomAt(double factor, double x, double y) => OnUiThread(() =>
            _control.Map.Navigator.ZoomTo(_control.Map.Navigator.Viewport.Resolution / factor, new ScreenPosition(x, y)));

        private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            var at = e.GetPosition(_control);
            // Zoom policy lives in the host; marking the event handled stops later routed handlers
            // that skip handled events.
            _host.Display.HandleWheel(e.Delta.Y, at.X, at.Y);
            e.Handled = true;
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e) => _dragFrom = e.GetPosition(_control);

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e) => _dragFrom = null;

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var at = e.GetPosition(_control);
            var viewport = _control.Map.Navigator.Viewport;
            // A screen offset becomes a world offset through the resolution. Y is added because
            // screen Y grows downward while mercator Y grows north. For example, a 10 px drag to
            // the right at resolution 5 moves the centre 50 m west, so the map follows the
            // pointer. While the ruler is on, nothing pans, but the hover position is still
            // reported.
            if (_dragFrom is { } from && !_host.Display.IsRulerEnabled)
            {
                _control.Map.Navigator.CenterOn(
                    viewport.CenterX - (at.X - from.X) * viewport.Resolution,
                    viewport.CenterY + (at.Y - from.Y) * viewport.Resolution);
                _dragFrom = at;
            }
            // Uses the viewport as it was read before any pan in this move.
            var world = viewport.ScreenToWorld(at.X, at.Y);
            var (lon, lat) = SphericalMercator.ToLonLat(world.X, world.Y);
            _host.SetMapHoverCoordinate(lat, lon);
        }

        public void Dispose()
        {
            // Undoes every subscription made in the constructor; any basemap layers that were
            // inserted stay on the map.
            _host.Data.CoordinatesReplaced -= OnCoordinatesReplaced;
            _host.Data.LiveCursorGpsChanged -= OnLiveCursorGpsChanged;
            _host.Data.ZoomToUtmExtentRequested -= OnZoomToExtent;
            _host.Data.BaseMapRequested -= OnBaseMapRequested;
            _host.Data.RefreshRequested -= OnRefreshRequested;
            _host.Display.ZoomToUtmExtentRequested -= OnZoomToExtent;
            _host.Display.ZoomInRequested -= OnZoomIn;
            _host.Display.ZoomOutRequested -= OnZoomOut;
            _host.Display.ZoomAtRequested -= OnZoomAt;
            _control.PointerWheelChanged -= OnPointerWheelChanged;
            _control.PointerPressed -= OnPointerPressed;
            _control.PointerMoved -= OnPointerMoved;
            _control.PointerReleased -= OnPointerReleased;
            _control.Map.Layers.Remove(_stations);
        }
    }
}
