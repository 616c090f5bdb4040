using Avalonia.Controls;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

public partial class DateTimeCellView : UserControl
{
    public DateTimeCellView()
    {
        InitializeComponent();
    }
}
