using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.SocketSummary;

/// <summary>
/// Grid/tile widget that shows the sockets content supplied by its view model.
/// </summary>
public partial class BosSocketsWidgetView : UserControl
{
    public BosSocketsWidgetView()
    {
        // Loads the markup; Sockets renders through whichever data template matches its type.
        InitializeComponent();
    }
}
