using Avalonia.Controls;

namespace MITEVEX.Views.Views.CustomBalances;

/// <summary>
/// CoinGecko coin picker view with search, paging and a coin grid.
/// </summary>
public partial class CoinGeckoCoinPickerView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CoinGeckoCoinPickerView"/> class.
    /// </summary>
    public CoinGeckoCoinPickerView()
    {
        // Loads the XAML layout, whose compiled bindings expect a CoinGeckoCoinPickerViewModel
        // DataContext.
        InitializeComponent();
    }
}
