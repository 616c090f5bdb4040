/*
 * Avalonia user control code-behind; constructing it just loads the layout from its AXAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.RateLimits;

public partial class RateLimitChartWidgetView : UserControl
{
    public RateLimitChartWidgetView()
    {
        InitializeComponent();
    }
}
