/*
 * Code-behind for the exposures widget view; construction does nothing beyond loading its XAML
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Exposures;

public partial class ExposuresWidgetView : UserControl
{
    public ExposuresWidgetView()
    {
        InitializeComponent();
    }
}
