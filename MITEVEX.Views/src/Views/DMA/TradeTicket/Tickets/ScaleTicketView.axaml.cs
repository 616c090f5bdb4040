/*
 * Avalonia user control whose layout comes from its markup, loaded when constructed.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class ScaleTicketView : UserControl
{
    public ScaleTicketView()
    {
        // Builds the markup-defined children; named controls stay unset until this runs.
        InitializeComponent();
    }
}
