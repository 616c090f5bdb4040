/*
 * Avalonia user control whose constructor builds its visuals from paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;


namespace MITEVEX.Views.Views.Balances;

public partial class BalancesTableHeaderView : UserControl
{
    public BalancesTableHeaderView()
    {
        // Without this call the control shows no content.
        InitializeComponent();
    }
}
