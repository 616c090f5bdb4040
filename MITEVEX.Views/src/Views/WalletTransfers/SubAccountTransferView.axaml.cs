using Avalonia.Controls;

namespace MITEVEX.Views.Views.WalletTransfers;

/// <summary>
/// View for the sub-account transfer interface
/// </summary>
public partial class SubAccountTransferView : UserControl
{
    public SubAccountTransferView()
    {
        // Loads the paired XAML layout; named controls stay null until then.
        InitializeComponent(true);
    }
}
