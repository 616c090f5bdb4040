/*
 * Avalonia user control; building it only loads the layout from its AXAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RestRequests;

public partial class RestRequestsView : UserControl
{
    public RestRequestsView()
    {
        InitializeComponent();
    }
}
