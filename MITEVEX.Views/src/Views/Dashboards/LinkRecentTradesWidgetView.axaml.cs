using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

/// <summary>
/// Displays the linked recent trades view.
/// </summary>
public partial class LinkRecentTradesWidgetView : UserControl
{
    /// <summary>
    /// Loads the markup, which expects a LinkRecentTradesWidgetViewModel exposing RecentTrades.
    /// </summary>
    public LinkRecentTradesWidgetView() => InitializeComponent();
}
