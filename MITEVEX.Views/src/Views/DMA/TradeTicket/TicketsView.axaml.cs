/*
 * Avalonia user control whose code-behind only loads its markup layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeTicket;

public partial class TicketsView : UserControl
{
    public TicketsView()
    {
        // Builds the controls declared in the matching markup file.
        InitializeComponent();
    }
}
