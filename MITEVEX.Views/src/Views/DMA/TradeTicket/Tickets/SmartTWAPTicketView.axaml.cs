/*
 * Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets
{
    public partial class SmartTWAPTicketView : UserControl
    {
        public SmartTWAPTicketView()
        {
            // Builds the child controls declared in the paired markup file.
            InitializeComponent();
        }
    }
}
