using Avalonia.Controls;

namespace MITEVEX.Views.Widgets;

public partial class NotionalRiskMetricWidgetView : UserControl
{
    public NotionalRiskMetricWidgetView()
    {
        InitializeComponent();
    }
}
