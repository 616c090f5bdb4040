using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

public partial class PositionsTableHeaderView : UserControl
{
    /// <summary>
    /// Shows the view model's close-positions menus and its total and selected UPnL.
    /// </summary>
    public PositionsTableHeaderView()
    {
        InitializeComponent();
    }
}
