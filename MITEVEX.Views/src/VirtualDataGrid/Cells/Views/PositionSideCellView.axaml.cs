/*
 * Code-behind for a data grid cell control that loads its XAML layout when constructed.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class PositionSideCellView : UserControl
{
    public PositionSideCellView()
    {
        InitializeComponent();
    }
}
