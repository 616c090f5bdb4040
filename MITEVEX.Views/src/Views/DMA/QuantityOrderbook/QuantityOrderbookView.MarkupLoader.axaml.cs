/*
 * Avalonia user control whose constructor loads its XAML markup, creating its child controls.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.QuantityOrderbook;

public partial class QuantityOrderbookView : UserControl
{
    public QuantityOrderbookView()
    {
        InitializeComponent();
    }
}
