using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.TimeSync;

public partial class TimeSyncNannyWidgetView : UserControl
{
    public TimeSyncNannyWidgetView()
    {
        InitializeComponent();
    }
}
