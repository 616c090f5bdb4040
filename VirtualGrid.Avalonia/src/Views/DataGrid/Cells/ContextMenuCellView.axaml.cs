/*
 * User control whose code-behind only loads its XAML layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Xaml.Interactivity;
using VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

public partial class ContextMenuCellView : UserControl
{
    public ContextMenuCellView()
    {
        // Builds the XAML-defined content; without this call the control stays empty.
        InitializeComponent();
    }
}
