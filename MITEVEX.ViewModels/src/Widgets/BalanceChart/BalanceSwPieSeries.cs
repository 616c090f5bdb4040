/*
 * Series and tag types for the balance pie chart, each carrying a currency string and a
 * name-to-amount dictionary; on series, the dictionary lists the entries folded into "Other".
 */
using LiveChartsCore.Defaults;
using MITEVEX.ViewModels.ViewModels.Charts;

namespace MITEVEX.ViewModels.Widgets.BalanceChart;

public class BalanceSwChartSeries : SwChartSeries<ObservableValue>
{
    public Dictionary<string, decimal> GroupedSeriesNames { get; set; }
    public string Currency { get; set; } = "";
}

public class BalanceSwChartTag : SwChartTag
{
    public Dictionary<string, decimal> GroupedSeriesDetails { get; init; }
    public string Currency { get; set; } = ""; // mutable so OnSettingsUpdated can refresh it
}
