using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

/// <summary>
/// Displays the linked TradingView chart.
/// </summary>
public partial class LinkTradingViewChartWidgetView : UserControl
{
    /// <summary>
    /// Loads the markup, which expects a LinkTradingViewChartWidgetViewModel exposing Chart.
    /// </summary>
    public LinkTradingViewChartWidgetView() => InitializeComponent();
}
