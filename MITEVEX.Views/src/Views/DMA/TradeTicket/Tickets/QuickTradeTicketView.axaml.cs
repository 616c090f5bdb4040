/*
 * Avalonia user control whose visual tree comes entirely from its paired markup file.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets
{
    public partial class QuickTradeTicketView : UserControl
    {
        public QuickTradeTicketView()
        {
            // Builds the markup-defined content; named child controls stay unset until this runs.
            InitializeComponent();
        }
    }
}
