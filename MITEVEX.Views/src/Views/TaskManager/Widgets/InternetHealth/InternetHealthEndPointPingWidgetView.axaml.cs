/*
 * Another Avalonia user control with no logic beyond loading its markup-defined layout when
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.InternetHealth;

public partial class InternetHealthEndPointPingWidgetView : UserControl
{
    public InternetHealthEndPointPingWidgetView()
    {
        this.InitializeComponent();
    }
}
