/*
 * Code-behind for a user control whose layout is defined in its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class SideFilterView : UserControl
{
    public SideFilterView()
    {
        // Passing true makes the generated initializer load that markup.
        InitializeComponent(true);
    }
}
