using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

/// <summary>
/// Displays the linked trade ticket.
/// </summary>
public partial class LinkTradeTicketWidgetView : UserControl
{
    /// <summary>
    /// Loads the markup, which expects a LinkTradeTicketWidgetViewModel exposing TradeTicket.
    /// </summary>
    public LinkTradeTicketWidgetView() => InitializeComponent();
}
