using Avalonia.Controls;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

public partial class ProgressCellView : UserControl
{
    public ProgressCellView()
    {
        InitializeComponent();
    }
}
