/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.TradeConfirmation;

public partial class LimitOrderParametersView : UserControl
{
    public LimitOrderParametersView()
    {
        InitializeComponent();
    }
}
