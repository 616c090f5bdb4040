/*
 * Builds a user control whose layout and bindings come entirely from its XAML, loaded in the
 * constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class CoinGeckoCoinCellView : UserControl
{
    public CoinGeckoCoinCellView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
