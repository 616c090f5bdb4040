/*
 * Dock panel for the sounding plot view model that can be closed, dragged and floated but not
 * pinned. Its hide command passes the panel to DockFactory.HideSoundingPlot, which carries out the
 * hiding.
 */
using CommunityToolkit.Mvvm.Input;
using TEMImage.Lang;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Shared.UI.Docking; 

public class SoundingPlotDock : DockableWithCommands {
    public SoundingPlotDock(ISoundingPlotHostViewModel vm, DockFactory factory) : base(factory) {
        this.Inner = vm;
        this.HideCommand = new RelayCommand(() => this.Factory.HideSoundingPlot(this));
        
        this.Id = "SoundingPlot";
        this.Title = TEMImage.Lang.Resources.SoundingPlot_Title;
        
        this.CanClose = true;
        this.CanDrag = true;
        this.CanFloat = true;
        this.CanPin = false;
    }
    
    public ISoundingPlotHostViewModel Inner { get; }
    public IRelayCommand HideCommand { get; }
}
