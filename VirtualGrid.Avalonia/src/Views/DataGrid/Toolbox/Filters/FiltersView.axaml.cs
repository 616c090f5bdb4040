/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace VirtualGrid.Avalonia.Views.DataGrid.Toolbox.Filters;

public partial class FiltersView : UserControl
{
    public FiltersView()
    {
        InitializeComponent();
    }
}
