/*
 * Avalonia user control with no logic of its own; the constructor loads its AXAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RestRequests;

public partial class RestRequestDurationChartView : UserControl
{ 
    public RestRequestDurationChartView()
    {
        InitializeComponent();
    }
}
