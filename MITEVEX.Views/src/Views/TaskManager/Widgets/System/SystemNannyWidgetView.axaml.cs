using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.System;

/// <summary>
/// Grid/tile widget that shows the content supplied by its view model.
/// </summary>
public partial class SystemNannyWidgetView : UserControl
{
    public SystemNannyWidgetView()
    {
        // Loads the markup; SystemNanny renders through whichever data template matches its type.
        InitializeComponent();
    }
}
