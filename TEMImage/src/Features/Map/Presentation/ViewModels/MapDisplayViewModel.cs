using CommunityToolkit.Mvvm.ComponentModel;
using System;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Map.Presentation.ViewModels;

/// <summary>
/// View model for map display interactions: navigation (zoom, pan), ruler mode, and map save.
/// </summary>
public partial class MapDisplayViewModel : ObservableObject
{
    /// <summary>
    /// Read on every access of RulerDistanceUnit, so it reflects the current preference value
    /// rather than one captured at construction.
    /// </summary>
    private readonly ISettingReader<MapPreferencesSettings> _mapPreferences;

    /// <summary>
    /// Geographic position (longitude, latitude) of the current viewport centre, or <c>null</c> before it is first computed.
    /// </summary>
    public (double Lon, double Lat)? SavedCenterLonLat { get; set; }

    /// <summary>
    /// Map resolution (world units per pixel), or <c>null</c> before it is first computed.
    /// </summary>
    public double? SavedResolution { get; set; }

    /// <summary>
    /// Ruler point A as longitude and latitude, or <c>null</c> if not set.
    /// </summary>
    public (double Lon, double Lat)? SavedRulerPointALonLat { get; set; }

    /// <summary>
    /// Ruler point B in the same space as <see cref="SavedRulerPointALonLat"/>, or <c>null</c> if not set.
    /// </summary>
    public (double Lon, double Lat)? SavedRulerPointBLonLat { get; set; }

    /// <summary>
    /// True when the station overlay renders above the basemap, false when it renders below.
    /// </summary>
    [ObservableProperty]
    private bool _stationsOnTop = true;

    /// <summary>
    /// Display unit used for ruler distance readouts.
    /// </summary>
    public RulerDistanceUnit RulerDistanceUnit => _mapPreferences.Value.RulerDistanceUnit;

    /// <summary>
    /// True when the pan/tool is in ruler-measurement mode (drag measures distance), false for normal pan.
    /// </summary>
    [ObservableProperty]
    private bool _isRulerEnabled;

    /// <summary>Requests the view to zoom in (e.g. Zoom +).</summary>
    public event Action? ZoomInRequested;

    /// <summary>Requests the view to zoom out (e.g. Zoom –).</summary>
    public event Action? ZoomOutRequested;

    /// <summary>
    /// Requests zoom at a point. Parameters: zoom factor (scale), screen center x, screen center y (pixels).
    /// </summary>
    public event Action<double, double, double>? ZoomAtRequested;

    /// <summary>
    /// Requests the viewport be fitted to a UTM extent. Parameters: minX, minY, maxX, maxY, epsg.
    /// </summary>
    public event Action<double, double, double, double, int>? ZoomToUtmExtentRequested;

    /// <summary>Raised when ruler mode is toggled; true when enabled.</summary>
    public event Action<bool>? RulerModeChanged;

    /// <summary>Raised when the user clicks Save to save the current map view.</summary>
    public event Action? SaveMapRequested;

    /// <summary>Raises <see cref="SaveMapRequested"/> so the owning view can capture and save the map.</summary>
    public void RaiseSaveMap()
    {
        SaveMapRequested?.Invoke();
    }

    /// <summary>
    /// Initializes a new instance of <see cref="MapDisplayViewModel"/> with the given map display state.
    /// </summary>
    /// <param name="mapPreferences">
    /// Reader for the current map preferences; must not be null.
    /// </param>
    public MapDisplayViewModel(ISettingReader<MapPreferencesSettings> mapPreferences)
    {
        _mapPreferences = mapPreferences ?? throw new ArgumentNullException(nameof(mapPreferences));
    }

    /// <summary>Turns ruler mode off when it is on (pan tool only; no toggle back on).</summary>
    public void UsePanTool()
    {
        // Returning early keeps RulerModeChanged from firing when ruler mode is already off, so
        // listeners see only real transitions.
        if (!IsRulerEnabled)
        {
            return;
        }

        // The property is set before the event fires, so listeners reading IsRulerEnabled already
        // see the new state.
        IsRulerEnabled = false;
        RulerModeChanged?.Invoke(false);
    }

    /// <summary>
    /// Toggles ruler mode and raises <see cref="RulerModeChanged"/> with the new state.
    /// </summary>
    /// <remarks>Called by the view when the Ruler toolbar button is clicked; updates map pan to ruler and notifies listeners.</remarks>
    public void ToggleRuler()
    {
        // Flip first, then notify with the updated value so the event argument and the property
        // agree.
        IsRulerEnabled = !IsRulerEnabled;
        RulerModeChanged?.Invoke(IsRulerEnabled);
    }

    /// <summary>
    /// Requests that the viewport be fitted to a UTM extent.
    /// </summary>
    public void RaiseZoomToUtmExtent(double minX, double minY, double maxX, double maxY, int epsg)
    {
        // The extent is passed through unchecked; min and max ordering and the EPSG code are left
        // to the view.
        ZoomToUtmExtentRequested?.Invoke(minX, minY, maxX, maxY, epsg);
    }

    /// <summary>
    /// Raises zoom at a point. A negative delta uses zoom factor 0.9; any other delta uses 1.1.
    /// </summary>
    /// <param name="deltaY">Mouse wheel delta (positive = scroll up, negative = scroll down).</param>
    /// <param name="centerX">Screen x (pixels) to zoom at.</param>
    /// <param name="centerY">Screen y (pixels) to zoom at.</param>
    public void HandleWheel(double deltaY, double centerX, double centerY)
    {
        // Zero delta counts as zoom in (1.1). The factors are not reciprocal: one step in then one
        // step out gives 1.1 × 0.9 = 0.99 of the starting scale.
        double factor = deltaY < 0 ? 0.9 : 1.1;
        // Raises nothing if the view has not subscribed; the request is not queued.
        ZoomAtRequested?.Invoke(factor, centerX, centerY);
    }

    /// <summary>
    /// Request handling when Zoom+ button is clicked; raises <see cref="ZoomInRequested"/>.
    /// </summary>
    public void RaiseZoomIn()
    {
        ZoomInRequested?.Invoke();
    }

    /// <summary>
    /// Request handling when Zoom– button is clicked; raises <see cref="ZoomOutRequested"/>.
    /// </summary>
    public void RaiseZoomOut()
    {
        ZoomOutRequested?.Invoke();
    }
}
