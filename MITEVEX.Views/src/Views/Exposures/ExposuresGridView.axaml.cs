/*
 * Code-behind for the exposures grid view; the constructor only loads the XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Exposures;

public partial class ExposuresGridView : UserControl
{
    public ExposuresGridView()
    {
        InitializeComponent();
    }
}
