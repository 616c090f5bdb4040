/*
 * Dashboard widget titled "Coin Distribution" that wraps the coin chart, with a header control
 * whose callback switches classification grouping.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.Widgets.BalanceChart;

public class CoinBalanceDistributionChartWidgetViewModel : WidgetViewModel<CoinBalanceDistributionChartViewModel>
{
    public CoinBalanceDistributionChartWidgetViewModel(CoinBalanceDistributionChartViewModel content)
        : base(content, "Coin Distribution")
    {
        HeaderContent = new GroupByClassificationViewModel(content.UpdateGroupByClassification);
    }
}
