/*
 * Code-behind for a user control whose content comes entirely from its markup.
 */
using Avalonia.Controls;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

public partial class TextCellView : UserControl
{
    public TextCellView()
    {
        InitializeComponent();
    }
}
