/*
 * Avalonia user control code-behind; its constructor does nothing beyond loading its AXAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RestRequests;

public partial class RestRequestsWidgetView :  UserControl
{
    public RestRequestsWidgetView()
    {
        InitializeComponent();
    }
}
