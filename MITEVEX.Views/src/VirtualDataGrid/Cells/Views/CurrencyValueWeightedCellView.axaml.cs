/*
 * Avalonia user control code-behind; its constructor only loads the paired markup via
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class CurrencyValueWeightedCellView : UserControl
{
    public CurrencyValueWeightedCellView()
    {
        InitializeComponent();
    }
}
