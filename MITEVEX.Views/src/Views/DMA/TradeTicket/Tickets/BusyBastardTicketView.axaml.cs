/*
 * Avalonia user control whose content is defined in its paired markup.
 */
using Avalonia.Controls;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.DMA.TradeTicket.Tickets;

public partial class BusyBastardTicketView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the markup-defined controls.
    /// </summary>
    public BusyBastardTicketView() { InitializeComponent(); }
}
