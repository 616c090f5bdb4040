using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.InternetHealth;

public partial class InternetHealthUptimeWidgetView : UserControl
{
    public InternetHealthUptimeWidgetView()
    {
        InitializeComponent();
    }
}
