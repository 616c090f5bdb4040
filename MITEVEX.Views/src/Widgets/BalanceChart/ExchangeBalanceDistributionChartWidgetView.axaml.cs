using Avalonia.Controls;

namespace MITEVEX.Views.Widgets.BalanceChart;

public partial class ExchangeBalanceDistributionChartWidgetView : UserControl
{
    public ExchangeBalanceDistributionChartWidgetView()
    {
        InitializeComponent();
    }
}
