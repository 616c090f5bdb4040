/*
 * Avalonia user control whose constructor builds its layout from the paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class SwarmTicketView : UserControl
{
    public SwarmTicketView() => InitializeComponent();
}
