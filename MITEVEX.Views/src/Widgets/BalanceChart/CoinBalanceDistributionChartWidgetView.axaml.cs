using Avalonia.Controls;

namespace MITEVEX.Views.Widgets.BalanceChart;

public partial class CoinBalanceDistributionChartWidgetView : UserControl
{
    public CoinBalanceDistributionChartWidgetView()
    {
        InitializeComponent();
    }
}
