/*
 * Avalonia user control whose content comes entirely from its AXAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orderbook;

public partial class OrderbookColumnHeadersView : UserControl
{
    public OrderbookColumnHeadersView()
    {
        // Loads the paired AXAML layout into this control.
        InitializeComponent();
    }
}
