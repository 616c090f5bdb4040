/*
 * Exposes a widget's dockable content, which may be null.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public interface IDockableWidgetViewModel
{
    IDockableContent? DockableContent { get; }
}
