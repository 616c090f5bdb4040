/*
 * Avalonia user control whose code-behind only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class LimitOrderTicketView : UserControl
{
	public LimitOrderTicketView()
	{
		// Builds the controls declared in the XAML markup before first use.
		InitializeComponent();
	}
}
