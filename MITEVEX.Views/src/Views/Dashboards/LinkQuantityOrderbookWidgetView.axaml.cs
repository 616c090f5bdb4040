using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

/// <summary>
/// Displays the linked quantity orderbook.
/// </summary>
public partial class LinkQuantityOrderbookWidgetView : UserControl
{
    /// <summary>
    /// Loads the markup, which expects a LinkQuantityOrderbookWidgetViewModel exposing
    /// QuantityOrderbook.
    /// </summary>
    public LinkQuantityOrderbookWidgetView() => InitializeComponent();
}
