/*
 * Code-behind for a user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class TradeTicketWidgetView : UserControl
{
    public TradeTicketWidgetView()
    {
        InitializeComponent();
    }
}
