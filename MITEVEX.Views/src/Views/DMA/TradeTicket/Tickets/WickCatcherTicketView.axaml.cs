/*
 * Avalonia user control code-behind whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class WickCatcherTicketView : UserControl
{
    public WickCatcherTicketView()
    {
        // Builds the child controls declared in the paired markup.
        InitializeComponent();
    }
}
