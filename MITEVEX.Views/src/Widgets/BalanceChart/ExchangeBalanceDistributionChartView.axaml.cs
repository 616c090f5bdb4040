using Avalonia.Controls;

namespace MITEVEX.Views.Widgets.BalanceChart;

public partial class ExchangeBalanceDistributionChartView : UserControl
{
    public ExchangeBalanceDistributionChartView()
    {
        InitializeComponent();
    }
}
