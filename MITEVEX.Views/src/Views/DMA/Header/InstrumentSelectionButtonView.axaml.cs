/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.Header;

public partial class InstrumentSelectionButtonView : UserControl
{
    public InstrumentSelectionButtonView()
    {
        InitializeComponent();
    }
}
