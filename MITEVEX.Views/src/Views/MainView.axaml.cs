/*
 * Hosts the dock layout and, when the dock control enters the visual tree, hands the root dock's
 * window its containing top-level as host.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Dock.Model.Controls;
using Dock.Model.Core;
using MITEVEX.Views.Controls;
using MITEVEX.Views.Converters;
using MITEVEX.Views.Views.Feedback;
using MITEVEX.Views.Views.LogViewer;
using MITEVEX.Views.Views.SideBar;

namespace MITEVEX.Views.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    private void DockControl_OnAttachedToVisualTree(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Skipped when the layout is not a root dock or has no window.
        if (DockControl.Layout is IRootDock rootDock && rootDock.Window != null)
        {
            // Host becomes null if the top-level is not an IHostWindow.
            rootDock.Window.Host = TopLevel.GetTopLevel(this) as IHostWindow;
        }
    }
}
