using Avalonia.Controls;

namespace MITEVEX.Views.Widgets.BalanceChart;

public partial class CoinBalanceDistributionChartView : UserControl
{
    public CoinBalanceDistributionChartView()
    {
        InitializeComponent();
    }
}
