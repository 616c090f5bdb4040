/*
 * Avalonia user control whose constructor loads its layout from the paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets
{
    public partial class MarketOrderTicketView : UserControl
    {
        public MarketOrderTicketView()
        {
            InitializeComponent();
        }
    }
}
