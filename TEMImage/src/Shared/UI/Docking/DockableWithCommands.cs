/*
 * Base class for dock panels that gives each panel float and dock-home commands, which pass the
 * panel itself to the shared DockFactory. It also records which edges of the main window the panel
 * touches. MainWindowEdgeSides is a direct Avalonia property, so styles and bindings are notified
 * when SetMainWindowEdgeSides changes it.
 */
using CommunityToolkit.Mvvm.Input;
using Dock.Model;
using Avalonia;
using Dock.Model.Avalonia.Controls;

namespace TEMImage.Shared.UI.Docking; 

public abstract class DockableWithCommands : Tool {
    public static readonly DirectProperty<DockableWithCommands, MainWindowDockEdge> MainWindowEdgeSidesProperty =
        AvaloniaProperty.RegisterDirect<DockableWithCommands, MainWindowDockEdge>(nameof(MainWindowEdgeSides), o => o.MainWindowEdgeSides);

    protected readonly DockFactory Factory;

    private MainWindowDockEdge _mainWindowEdgeSides = MainWindowDockEdge.None;

    public IRelayCommand FloatCommand { get; }
    public IRelayCommand DockHomeCommand { get; }

    public MainWindowDockEdge MainWindowEdgeSides {
        get => this._mainWindowEdgeSides;
        private set => SetAndRaise(MainWindowEdgeSidesProperty, ref this._mainWindowEdgeSides, value);
    }

    /// <summary>
    /// This is derived without its own change notification, so bindings to it are not told when the
    /// edges change.
    /// </summary>
    public bool IsOnMainWindowEdge => this.MainWindowEdgeSides != MainWindowDockEdge.None;

    protected DockableWithCommands(DockFactory factory) {
        this.Factory = factory;
        this.FloatCommand = new RelayCommand(() => this.Factory.FloatDockable(this));
        this.DockHomeCommand = new RelayCommand(() => this.Factory.DockHome(this));
    }

    public void SetMainWindowEdgeSides(MainWindowDockEdge edgeSides) {
        this.MainWindowEdgeSides = edgeSides;
    }
}
