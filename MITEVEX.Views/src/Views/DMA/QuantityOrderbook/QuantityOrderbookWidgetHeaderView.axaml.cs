/*
 * Code-behind for a header user control whose constructor only calls InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.DMA.QuantityOrderbook;

public partial class QuantityOrderbookWidgetHeaderView : UserControl
{
    public QuantityOrderbookWidgetHeaderView()
    {
        InitializeComponent();
    }
}
