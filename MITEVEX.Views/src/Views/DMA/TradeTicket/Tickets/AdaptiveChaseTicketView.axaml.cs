/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class AdaptiveChaseTicketView : UserControl
{
    public AdaptiveChaseTicketView()
    {
        // Without this call the control shows none of its markup content.
        InitializeComponent();
    }
}
