/*
 * Code-behind for a user control whose entire content comes from its paired XAML, loaded in the
 * constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class IconCellView : UserControl
{
    public IconCellView() 
    {
        AvaloniaXamlLoader.Load(this);
    }
}
