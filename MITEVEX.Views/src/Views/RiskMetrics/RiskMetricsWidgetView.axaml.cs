/*
 * User control code-behind that only loads its XAML on construction.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.RiskMetrics;

public partial class RiskMetricsWidgetView : UserControl
{
    public RiskMetricsWidgetView()
    {
        this.InitializeComponent();
    }
}
