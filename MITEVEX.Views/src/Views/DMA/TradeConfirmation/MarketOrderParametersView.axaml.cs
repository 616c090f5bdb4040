/*
 * Avalonia user control code-behind whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeConfirmation;

public partial class MarketOrderParametersView : UserControl
{
    public MarketOrderParametersView()
    {
        InitializeComponent();
    }
}
