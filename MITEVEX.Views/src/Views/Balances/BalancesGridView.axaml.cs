/*
 * Creates an Avalonia user control; the constructor builds its visual tree from markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Balances;

public partial class BalancesGridView : UserControl
{
    public BalancesGridView()
    {
        InitializeComponent();
    }
}
