/*
 * Avalonia user control for the limit-chase ticket, built from markup.
 */
namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

using Avalonia.Controls;

public partial class LimitChaseTicketView : UserControl
{
    public LimitChaseTicketView()
    {
        // Loads the paired AXAML layout into this control.
        this.InitializeComponent();
    }
}
