/*
 * Avalonia user control whose constructor only loads the layout defined in its paired markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Balances;

public partial class BalancesWidgetView : UserControl
{
    public BalancesWidgetView()
    {
        InitializeComponent();
    }
}
