/*
 * Wraps a map view and its host view model as a dock panel that can be closed, dragged and floated
 * but not pinned. The constructor makes the view model the view's DataContext so the view's
 * bindings resolve against it. The zoom commands and the project zoom menu forward to that same
 * view model.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Lang;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Shared.UI.Docking; 

public class CustomMapDock : DockableWithCommands {
    public IMapShellHostViewModel Inner { get; }
    public Avalonia.Controls.Control MapView { get; }
    public IRelayCommand ZoomInCommand { get; }
    public IRelayCommand ZoomOutCommand { get; }
    public ObservableCollection<DynamicMenuItem> ZoomToProjects => this.Inner.ZoomToProjects;
    
    public CustomMapDock(IMapShellHostViewModel vm, Avalonia.Controls.Control mapView, DockFactory factory) : base(factory) {
        this.Inner = vm;
        this.MapView = mapView;
        this.MapView.DataContext = vm;

        this.Id = "CustomMap";
        this.Title = TEMImage.Lang.Resources.Dock_Map;
        this.CanClose = true;
        this.CanDrag = true;
        this.CanFloat = true;
        this.CanPin = false;

        // These commands have no CanExecute check, so they stay enabled and call into Inner on
        // every execution.
        this.ZoomInCommand = new RelayCommand(() => Inner.RaiseZoomIn());
        this.ZoomOutCommand = new RelayCommand(() => Inner.RaiseZoomOut());
    }
}
