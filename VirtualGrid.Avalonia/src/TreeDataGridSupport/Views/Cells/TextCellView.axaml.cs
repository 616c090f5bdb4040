/*
 * Code-behind for a user control whose constructor loads its XAML-defined content through
 * InitializeComponent.
 */
using Avalonia.Controls;
using VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

namespace VirtualGrid.Avalonia.TreeDataGridSupport.Views.Cells;

public partial class TextCellView : UserControl
{
    public TextCellView()
    {
        InitializeComponent();
    }
}
