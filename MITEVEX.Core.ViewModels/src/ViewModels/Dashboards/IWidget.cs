using Avalonia.Controls.Recycling.Model;
using Dock.Model.Controls;
using Dock.Model.Core;
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public interface IWidget: ITool
{
    /// <summary>
    /// Dockable widget info
    /// </summary>
    DockableBase WidgetInfo { get; set; }

    /// <summary>
    /// The title of the dockable for display in the UI.
    /// </summary>
    object? HeaderContent { get; set; }
        
    /// <summary>
    /// Gets or sets if the header of the dock is visible or hidden.
    /// </summary>
    bool HeaderVisible { get; set; }

    /// <summary>
    /// Read-only, unlike the other flags, so the widget decides whether instrument selection is
    /// visible.
    /// </summary>
    bool IsInstrumentSelectionVisible { get; }

    bool ScrollBarEnabled { get; set; }
}
