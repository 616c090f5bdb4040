/*
 * Code-behind for a user control that registers a context menu once for the type, then loads its
 * markup.
 */
using Avalonia.Controls;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Features.Projects.Presentation.Views;

public partial class ProjectExplorerView : UserControl
{
    /// <summary>
    /// Runs once, before the first instance is built, so registration precedes every
    /// InitializeComponent call.
    /// </summary>
    static ProjectExplorerView()
    {
        ProjectExplorerContextMenu.EnsureRegistered();
    }

    public ProjectExplorerView()
    {
        InitializeComponent();
    }
}
