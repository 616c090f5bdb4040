using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Positions;

public partial class PositionsTableHeaderView : UserControl
{
    /// <summary>
    /// Uncompiled bindings resolve by name against DataContext: Title, TotalUnrealizedPnl,
    /// SelectedUnrealizedPnl.
    /// </summary>
    public PositionsTableHeaderView()
    {
        InitializeComponent();
    }
}
