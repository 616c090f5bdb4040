using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class CoinFilterView: UserControl
{
    public CoinFilterView()
    {
        InitializeComponent();
    }

    // When an 'All' checkbox is clicked, never leave it Indeterminate.
    // A three-state checkbox goes from On to Indeterminate on click; that click is meant to clear the group.
    private void OnGroupHeaderClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        // Only group header boxes use this handler; anything else is ignored.
        if (cb.DataContext is not CoinGroupViewModel vm) return;
        // cb.IsChecked after click: null = was On (toggled to Indeterminate), so switch it to Off
        if (cb.IsChecked == null)
        {
            // Only the Indeterminate result is rewritten; clicks that land on On or Off keep the
            // checkbox's own state.
            vm.IsChecked = false;
            cb.IsChecked = false; // immediate visual feedback before re-render
        }
    }

}
