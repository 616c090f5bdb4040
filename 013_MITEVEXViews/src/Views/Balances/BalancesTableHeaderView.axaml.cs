using Avalonia.Controls;
using Avalonia.Input;
using MITEVEX.Core.Utilities.Extensions;
using MITEVEX.Core.ViewModels.Controls.SuperGrid.GridRowViewModels.Headers;
using MITEVEX.Views.Utilities;


namespace MITEVEX.Views.Views.Balances;

public partial class BalancesTableHeaderView : UserControl
{
    public BalancesTableHeaderView()
    {
        // Loads the markup; its child controls and bindings exist only after this call.
        InitializeComponent();
    }
}
