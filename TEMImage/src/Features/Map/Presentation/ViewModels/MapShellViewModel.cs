/*
 * Gathers the map dock's pieces behind one object. It builds its own MapDisplayHostViewModel from
 * the given data and display view models. The toolbar commands forward to the display view model,
 * and the basemap and copy commands are the host's own. IsAutoCenterEnabled reads and writes the
 * data view model directly, so a handler re-raises the data view model's change under the shell's
 * property name.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Presentation.Components.LayerNavigation;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.Map.Presentation.ViewModels;

/// <summary>
/// The map as its dock shows it: the map display with its data, the toolbar's and the context
/// menu's commands, the layer navigation and the colour scale.
/// </summary>
public partial class MapShellViewModel : ObservableObject, IMapShellHostViewModel
{
    public MapShellViewModel(
        MapDataViewModel data,
        MapDisplayViewModel display,
        IDialog<MapsDialogInfo> basemapDialog,
        IColorScaleViewModel colorScale,
        IEventSystem eventSystem,
        LayerNavigationViewModel layerNavigation,
        ISettingReader<AppearanceSettings>? appearanceSettings = null)
    {
        // Created here rather than injected, from the same data and display instances that the
        // commands below act on.
        DisplayHost = new MapDisplayHostViewModel(data, display, basemapDialog, colorScale, eventSystem, appearanceSettings);
        LayerNavigation = layerNavigation;
        ZoomInCommand = new RelayCommand(RaiseZoomIn);
        ZoomOutCommand = new RelayCommand(RaiseZoomOut);
        PanToolCommand = new RelayCommand(display.UsePanTool);
        RulerEnabled = new RelayCommand(display.ToggleRuler);
        SaveMapCommand = new RelayCommand(display.RaiseSaveMap);
        // The same command instance as the host's, so the toolbar and the display run one basemap
        // dialog flow.
        OpenBasemapManagerCommand = DisplayHost.ConfigureBasemapCommand;
        // IsAutoCenterEnabled has no field of its own, so bindings learn of a change only through
        // this relayed notification.
        data.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MapDataViewModel.AutoCenterOnNavigation))
                OnPropertyChanged(nameof(IsAutoCenterEnabled));
        };
    }

    public MapDisplayHostViewModel DisplayHost { get; }

    /// <summary>The toolbar binds the shell's own commands.</summary>
    public MapShellViewModel Toolbar => this;

    public LayerNavigationViewModel LayerNavigation { get; }

    /// <summary>
    /// Null when the colour scale does not implement IColorScaleMenuHost.
    /// </summary>
    public IColorScaleMenuHost? ColorScaleMenuHost => DisplayHost.ColorScale as IColorScaleMenuHost;

    public ObservableCollection<DynamicMenuItem> ZoomToProjects { get; } = [];

    public bool IsAutoCenterEnabled
    {
        get => DisplayHost.Data.AutoCenterOnNavigation;
        set => DisplayHost.Data.AutoCenterOnNavigation = value;
    }

    public IRelayCommand ZoomInCommand { get; }
    public IRelayCommand ZoomOutCommand { get; }
    public IRelayCommand PanToolCommand { get; }
    public IRelayCommand RulerEnabled { get; }
    public IRelayCommand SaveMapCommand { get; }
    public IAsyncRelayCommand<Avalonia.Controls.Window?> OpenBasemapManagerCommand { get; }
    public IAsyncRelayCommand CopyCoordinatesCommand => DisplayHost.CopyCoordinatesCommand;

    public void RaiseZoomIn() => DisplayHost.Display.RaiseZoomIn();

    public void RaiseZoomOut() => DisplayHost.Display.RaiseZoomOut();
}
