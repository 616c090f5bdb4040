/*
 * Wraps the processing view model and its plotting control as a dock panel that can close, drag
 * and float but not pin, with float and dock-home commands from the shared base.
 */
using TEMImage.Lang;
using TEMImage.Shared.UI.Views.ProcessingSection;

namespace TEMImage.Shared.UI.Docking; 

public class PlottingSectionDock : DockableWithCommands {
    public ProcessingSectionViewModel Inner { get; }
    public Avalonia.Controls.Control PlottingView { get; }

    public PlottingSectionDock(ProcessingSectionViewModel vm, Avalonia.Controls.Control plottingView, DockFactory factory) : base(factory) {
        this.Inner = vm;
        this.PlottingView = plottingView;
        // The plotting view binds to the processing view model, not to this dockable.
        this.PlottingView.DataContext = vm;

        this.Id = "PlottingSection";
        // The title comes from the Dock_Models resource string.
        this.Title = TEMImage.Lang.Resources.Dock_Models;
        this.CanClose = true;
        this.CanDrag = true;
        this.CanFloat = true;
        this.CanPin = false;
    }
}
