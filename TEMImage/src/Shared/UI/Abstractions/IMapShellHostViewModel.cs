using System.Collections.ObjectModel;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Shared.UI.Abstractions;

/// <summary>The map as its dock sees it: the zoom-to-project menu and the zoom requests.</summary>
public interface IMapShellHostViewModel
{
    ObservableCollection<DynamicMenuItem> ZoomToProjects { get; }
    void RaiseZoomIn();
    void RaiseZoomOut();
}
