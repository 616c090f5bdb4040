/*
 * Hosts the map state for one tab by exposing a data view model and a camera/ruler view model, and
 * re-raising the data view model's change notifications under its own property names so views can
 * bind to this object alone. Live GPS cursor events from the event system are filtered by pin
 * state and passed to the data view model. Hover and live GPS coordinates feed a single coordinate
 * text, with the hover position shown in preference. A separate context-menu coordinate drives a
 * copy-to-clipboard command. Dispose must run to detach the handlers the constructor registers.
 */
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Map.Presentation.ViewModels;

/// <summary>
/// Holds the map display state (data, camera, ruler, live GPS cursor) for one map tab.
/// </summary>
public partial class MapDisplayHostViewModel : ObservableObject, IDisposable
{
    private readonly IDialog<MapsDialogInfo> _basemapDialog;
    private readonly IEventSystem _eventSystem;
    /// <summary>
    /// Optional; when absent, LiveGpsCursor falls back to a default AppearanceSettings and no
    /// change notifications arrive for it.
    /// </summary>
    private readonly ISettingReader<AppearanceSettings>? _appearanceSettings;

    /// <summary>
    /// Set only by pinned events, so a pinned active position blocks unpinned updates until a
    /// pinned inactive event clears it.
    /// </summary>
    private bool _highlightPinned;

    /// <summary>
    /// Each coordinate is null when unset or when the last value failed IsValidLatLong.
    /// </summary>
    private (double Lat, double Lon)? _mapHoverCoordinate;
    private (double Lat, double Lon)? _liveGpsCoordinate;
    private (double Lat, double Lon)? _contextMenuCoordinate;

    /// <summary>The map data (stations, channels, basemaps, live GPS, refresh state).</summary>
    public MapDataViewModel Data { get; }

    /// <summary>The map camera/ruler state for this document.</summary>
    public MapDisplayViewModel Display { get; }

    /// <summary>True when at least one plot location is loaded (drives toolbar enablement).</summary>
    public bool HasPlotData => Data.PlottedCount > 0;

    /// <summary>Forwarded from the data VM.</summary>
    public bool NeedsBasemapConfiguration => Data.NeedsBasemapConfiguration;

    /// <summary>Forwarded from the data VM.</summary>
    public string? BasemapLoadError => Data.BasemapLoadError;

    /// <summary>Forwarded from the data VM.</summary>
    public bool HasBasemapLoadError => Data.HasBasemapLoadError;

    /// <summary>Forwarded from the data VM.</summary>
    public bool IsLoadingMapData => Data.IsLoadingMapData;

    /// <summary>Forwarded from the data VM.</summary>
    public string MapLoadingMessage => Data.MapLoadingMessage;

    /// <summary>Forwarded from the data VM so the attribution strip can bind per tab.</summary>
    public string? ActiveAttribution => Data.ActiveAttribution;

    /// <summary>Colour + timeout for the live GPS receiver crosshair (user-adjustable).</summary>
    public LiveGpsCursorAppearanceSettings LiveGpsCursor =>
        (_appearanceSettings?.Value ?? new AppearanceSettings()).LiveGpsCursor;

    /// <summary>Selected colour-scale VM for the current map dataset.</summary>
    [ObservableProperty]
    [NotNull]
    private IColorScaleViewModel? _colorScale;

    /// <summary>Opens the basemap configuration dialog.</summary>
    public IAsyncRelayCommand<Avalonia.Controls.Window?> ConfigureBasemapCommand { get; }

    /// <summary>Displayed coordinate text (map hover coordinate, else live GPS coordinate).</summary>
    [ObservableProperty]
    [NotNull]
    private string? _coordinateDisplayText = string.Empty;

    /// <summary>True once a coordinate has been shown.</summary>
    [ObservableProperty]
    private bool _hasCoordinateDisplay;

    public MapDisplayHostViewModel(MapDataViewModel data, MapDisplayViewModel display,
        IDialog<MapsDialogInfo> basemapDialog, IColorScaleViewModel colorScale,
        IEventSystem eventSystem,
        ISettingReader<AppearanceSettings>? appearanceSettings = null)
    {
        Data = data;
        Display = display;
        _basemapDialog = basemapDialog;
        _colorScale = colorScale;
        // Only the event system is null-checked; a null data view model would fail at the
        // PropertyChanged subscription below instead.
        _eventSystem = eventSystem ?? throw new ArgumentNullException(nameof(eventSystem));
        _appearanceSettings = appearanceSettings;
        if (_appearanceSettings != null)
        {
            _appearanceSettings.PropertyChanged += OnAppearanceSettingsPropertyChanged;
        }

        Data.PropertyChanged += OnDataPropertyChanged;
        ConfigureBasemapCommand = new AsyncRelayCommand<Avalonia.Controls.Window?>(ShowBasemapDialogAsync);

        _eventSystem.Subscribe<PlotCursorLiveGpsPositionChangedEvent>(this,
            OnPlotCursorLiveGpsPositionChanged);
    }

    private async Task ShowBasemapDialogAsync(Avalonia.Controls.Window? owner)
    {
        // The main desktop window is the fallback owner; without one (for example a non-desktop
        // lifetime) the dialog is not shown at all.
        Avalonia.Controls.Window? resolvedOwner = owner ?? ResolveOwner();
        if (resolvedOwner is null)
        {
            return;
        }

        await _basemapDialog.ShowDialogAsync(resolvedOwner, null);
    }

    private static Avalonia.Controls.Window? ResolveOwner() =>
        (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    private void OnAppearanceSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        OnPropertyChanged(nameof(LiveGpsCursor));

    /// <summary>
    /// BasemapLoadError and HasBasemapLoadError are both re-raised when either changes, so a
    /// binding to either one stays in step. A change to HasBaseMapProviders is surfaced as
    /// NeedsBasemapConfiguration.
    /// </summary>
    private void OnDataPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each forwarded member raises its own change notification so bindings to this VM update.
        if (e.PropertyName == nameof(MapDataViewModel.PlottedCount))
        {
            OnPropertyChanged(nameof(HasPlotData));
        }
        if (e.PropertyName == nameof(MapDataViewModel.HasBaseMapProviders))
        {
            OnPropertyChanged(nameof(NeedsBasemapConfiguration));
        }
        if (e.PropertyName is nameof(MapDataViewModel.BasemapLoadError) or nameof(MapDataViewModel.HasBasemapLoadError))
        {
            OnPropertyChanged(nameof(BasemapLoadError));
            OnPropertyChanged(nameof(HasBasemapLoadError));
        }
        if (e.PropertyName == nameof(MapDataViewModel.IsLoadingMapData))
        {
            OnPropertyChanged(nameof(IsLoadingMapData));
        }
        if (e.PropertyName == nameof(MapDataViewModel.MapLoadingMessage))
        {
            OnPropertyChanged(nameof(MapLoadingMessage));
        }
        if (e.PropertyName == nameof(MapDataViewModel.ActiveAttribution))
        {
            OnPropertyChanged(nameof(ActiveAttribution));
        }
    }

    /// <summary>
    /// Declared async void as an event handler, so any exception escaping here could not be
    /// observed by the caller; the catch below absorbs failures of the cursor update.
    /// </summary>
    private async void OnPlotCursorLiveGpsPositionChanged(object? sender, PlotCursorLiveGpsPositionChangedEvent e)
    {
        // While a pinned position is shown, unpinned updates are ignored.
        if (e.IsPinned)
        {
            // A pinned inactive event sets this to false, which lets later unpinned updates
            // through again.
            _highlightPinned = e.IsActive;
        }
        else if (_highlightPinned)
        {
            return;
        }

        try
        {
            // An inactive event passes three nulls, which clears the live cursor rather than
            // moving it.
            await Data.SetLiveCursorUtmAsync(
                e.IsActive ? e.UtmX : null,
                e.IsActive ? e.UtmY : null,
                e.IsActive ? e.ProjectId : null);
        }
        catch
        {
            // Best-effort: a failed cursor update must not crash the event handler.
        }
    }

    internal void SetMapHoverCoordinate(double latitude, double longitude)
    {
        // Out-of-range input clears the hover value, so RefreshCoordinateDisplay falls back to the
        // live GPS coordinate if one exists.
        _mapHoverCoordinate = IsValidLatLong(latitude, longitude) ? (latitude, longitude) : null;
        RefreshCoordinateDisplay();
    }

    internal void SetContextMenuCoordinate(double latitude, double longitude)
    {
        _contextMenuCoordinate = IsValidLatLong(latitude, longitude) ? (latitude, longitude) : null;
        // The command's enabled state is derived from _contextMenuCoordinate, so it must be
        // re-queried after every change here.
        CopyCoordinatesCommand.NotifyCanExecuteChanged();
    }

    private bool CanCopyCoordinates => _contextMenuCoordinate.HasValue;

    [RelayCommand(CanExecute = nameof(CanCopyCoordinates))]
    private async Task CopyCoordinates()
    {
        if (_contextMenuCoordinate is not var (latitude, longitude))
        {
            return;
        }

        // Invariant culture with seven decimals, e.g. latitude 12.5 and longitude -3.25 give
        // "(12.5000000, -3.2500000)" regardless of the user's locale.
        string text = string.Create(CultureInfo.InvariantCulture, $"({latitude:F7}, {longitude:F7})");

        // With no desktop lifetime, main window or clipboard, the copy silently does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.MainWindow?.Clipboard is {} clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    internal void ClearMapHoverCoordinate()
    {
        // Does not refresh the display, so the text keeps the last coordinate shown until the next
        // Set call.
        _mapHoverCoordinate = null;
    }

    internal void SetLiveGpsCoordinate(double latitude, double longitude)
    {
        _liveGpsCoordinate = IsValidLatLong(latitude, longitude) ? (latitude, longitude) : null;
        RefreshCoordinateDisplay();
    }

    internal void ClearLiveGpsCoordinate()
    {
        // Like ClearMapHoverCoordinate, this leaves the displayed text unchanged.
        _liveGpsCoordinate = null;
    }

    private void RefreshCoordinateDisplay()
    {
        (double Lat, double Lon)? shown = _mapHoverCoordinate ?? _liveGpsCoordinate;
        // When both sources are null the previous text and HasCoordinateDisplay are left as they
        // were, so the flag never returns to false here.
        if (shown is not var (lat, lon))
        {
            return;
        }

        HasCoordinateDisplay = true;
        CoordinateDisplayText = string.Format(
            CultureInfo.InvariantCulture,
            Resources.Map_CoordinateDisplayFormat,
            lat,
            lon);
    }

    private static bool IsValidLatLong(double latitude, double longitude)
    {
        // NaN and infinities fail IsFinite; the bounds are inclusive, so (90, -180) passes while
        // (90.0001, 0) is rejected.
        return double.IsFinite(latitude) && double.IsFinite(longitude) &&
               latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;
    }

    /// <summary>
    /// Unsubscribing from the event system matters most, because the subscription would otherwise
    /// keep delivering GPS events to a closed tab.
    /// </summary>
    public void Dispose()
    {
        // Detaches the handlers this instance registered, including the appearance-settings one.
        Data.PropertyChanged -= OnDataPropertyChanged;
        if (_appearanceSettings != null)
        {
            _appearanceSettings.PropertyChanged -= OnAppearanceSettingsPropertyChanged;
        }
        // Removes the subscription registered in the constructor under this instance as the key.
        _eventSystem.Unsubscribe<PlotCursorLiveGpsPositionChangedEvent>(this);
    }
}
