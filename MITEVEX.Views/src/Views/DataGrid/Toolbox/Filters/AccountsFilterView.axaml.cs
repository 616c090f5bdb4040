/*
 * Code-behind for the accounts filter control, which loads its markup and stops a group header
 * check box from being left in the indeterminate state after a click.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.Views.Views.DataGrid.Toolbox.Filters;

public partial class AccountsFilterView : UserControl
{
    public AccountsFilterView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Ignores clicks unless the sender is a check box bound to an AccountGroupViewModel, and
    /// leaves checked or unchecked results as they are.
    /// </summary>
    private void OnGroupHeaderClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb)
            return;

        if (cb.DataContext is not AccountGroupViewModel group)
            return;

        // A click that leaves the three-state group box indeterminate is turned into unchecked.
        if (!cb.IsChecked.HasValue)
        {
            group.IsChecked = false;
            cb.IsChecked = false;
        }
    }
}
