/*
 * Avalonia user control whose code-behind only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class ClassificationFilterView : UserControl
{
    public ClassificationFilterView()
    {
        // Builds the child controls from markup; without this call the view stays empty.
        InitializeComponent();
    }
}
