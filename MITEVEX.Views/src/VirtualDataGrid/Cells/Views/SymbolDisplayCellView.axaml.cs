/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class SymbolDisplayCellView : UserControl
{
    public SymbolDisplayCellView()
    {
        InitializeComponent();
    }
}
