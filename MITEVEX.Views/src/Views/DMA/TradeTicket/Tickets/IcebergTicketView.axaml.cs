/*
 * Avalonia user control whose constructor only loads its paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class IcebergTicketView : UserControl
{
    public IcebergTicketView()
    {
        InitializeComponent();
    }
}
