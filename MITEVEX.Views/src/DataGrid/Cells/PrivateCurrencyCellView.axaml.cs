/*
 * Code-behind for a data grid cell control; its constructor only loads the control's markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.DataGrid.Cells;

public partial class PrivateCurrencyCellView : UserControl
{
    public PrivateCurrencyCellView()
    {
        InitializeComponent();
    }
}
