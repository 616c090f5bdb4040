/*
 * A group item control that, when pressed, records on its column header view model that any drag
 * began from the group selector.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid.Groups;

public partial class GroupItemView : UserControl
{
    public GroupItemView()
    {
        InitializeComponent();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on items whose DataContext is not a ColumnHeaderViewModel change nothing.
        if (DataContext is ColumnHeaderViewModel header)
        {
            header.LastDragSource = ColumnDragSource.GroupSelector;
        }
    }
}
