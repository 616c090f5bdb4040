/*
 * Code-behind for an Avalonia user control whose visual tree is defined in its paired XAML markup.
 */
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Orderbook.Layouts;

public partial class DualLayoutView : Avalonia.Controls.UserControl
{
    public DualLayoutView()
    {
        // Loads the markup-defined content; without this call the control renders empty.
        InitializeComponent();
    }
}
