/*
 * Avalonia user control that loads its markup-defined layout when constructed.
 */
#nullable enable
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orderbook;

public partial class OrderbookHeaderView : UserControl
{
    public OrderbookHeaderView()
    {
        InitializeComponent();
    }
}
