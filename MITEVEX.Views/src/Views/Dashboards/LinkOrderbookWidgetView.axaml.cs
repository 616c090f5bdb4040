using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

/// <summary>
/// Displays the linked orderbook.
/// </summary>
public partial class LinkOrderbookWidgetView : UserControl
{
    /// <summary>
    /// Loads the markup, which expects a LinkOrderbookWidgetViewModel exposing Orderbook.
    /// </summary>
    public LinkOrderbookWidgetView() => InitializeComponent();
}
