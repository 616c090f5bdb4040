/*
 * Avalonia user control whose constructor loads its XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class DataTypeFilterView : UserControl
{
    public DataTypeFilterView()
    {
        // Builds the child controls declared in the paired markup.
        InitializeComponent();
    }
}
