/*
 * Code-behind for a cell view whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

public partial class BoolCellView : UserControl
{
    public BoolCellView()
    {
        InitializeComponent();
    }
}
