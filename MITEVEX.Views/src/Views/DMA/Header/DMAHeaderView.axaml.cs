/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DMA.Header;

public partial class DMAHeaderView : UserControl
{
    public DMAHeaderView()
    {
        InitializeComponent();
    }
}
