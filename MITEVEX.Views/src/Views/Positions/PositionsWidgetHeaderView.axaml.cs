using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

public partial class PositionsWidgetHeaderView : UserControl
{
    /// <summary>
    /// Shows the view model's widget filter and its close-positions menus.
    /// </summary>
    public PositionsWidgetHeaderView()
    {
        InitializeComponent();
    }
}
