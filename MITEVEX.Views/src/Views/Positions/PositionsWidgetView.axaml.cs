using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

/// <summary>
/// Views for showing open positions in broker account. One grid row for each position, and a notice when there are none.
/// </summary>
public partial class PositionsWidgetView : UserControl
{
    public PositionsWidgetView()
    {
        // Loads the markup, where the empty notice overlays the grid only while it has no rows.
        InitializeComponent();   
    }
}
