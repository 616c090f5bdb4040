using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

public partial class PositionsWidgetHeaderView : UserControl
{
    /// <summary>
    /// Uncompiled bindings need Title and Toolbar; Toolbar.IsVisible drives toolbar visibility.
    /// </summary>
    public PositionsWidgetHeaderView()
    {
        InitializeComponent();
    }
}
