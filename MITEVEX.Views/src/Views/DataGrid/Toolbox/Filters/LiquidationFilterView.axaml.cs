/*
 * Avalonia user control code-behind, whose constructor only builds the layout declared in its
 * paired AXAML file.
 */
#pragma warning disable IDE0051
using Avalonia.Controls;
using Avalonia.Input;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class LiquidationFilterView : UserControl
{
    public LiquidationFilterView()
    {
        // Creates the markup-declared child controls, so anything that reads them must come after
        // this call.
        InitializeComponent();
    }
}
