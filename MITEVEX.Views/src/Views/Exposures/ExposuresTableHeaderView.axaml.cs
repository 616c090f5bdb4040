/*
 * Code-behind for the exposures table header view, which only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Exposures;

public partial class ExposuresTableHeaderView : UserControl
{
    public ExposuresTableHeaderView()
    {
        InitializeComponent();
    }
}
