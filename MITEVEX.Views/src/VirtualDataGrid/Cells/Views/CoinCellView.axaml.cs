/*
 * Constructs a user control by having AvaloniaXamlLoader load the matching XAML into this
 * instance.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class CoinCellView : UserControl
{
    public CoinCellView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
