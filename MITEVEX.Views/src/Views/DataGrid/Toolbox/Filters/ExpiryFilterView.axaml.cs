/*
 * Avalonia user control whose layout and content come from its markup file.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class ExpiryFilterView : UserControl
{
    public ExpiryFilterView()
    {
        // Builds the control's markup-defined content, so child controls exist only after this
        // call.
        InitializeComponent();
    }
}
