/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeConfirmation;

public partial class MaxSlippageOrderParametersView : UserControl
{
    public MaxSlippageOrderParametersView()
    {
        // Builds the child controls from that markup.
        InitializeComponent();
    }
}
