using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.Collections.ObjectModel;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

/// <summary>
/// Represents a view model for displaying a group of accounts from a specific exchange.
/// </summary>
/// <remarks>This view model wraps a collection of account options and provides additional properties for
/// expansion state and selection status. It is typically used to support hierarchical display and selection of accounts
/// grouped by exchange in user interfaces.</remarks>
public partial class AccountGroupViewModel(ExchangeName exchange, IEnumerable<AccountOptionViewModel> items)
    : ViewModelBase
{
    /// <summary>
    /// Gets the name of the exchange to which the account belongs.
    /// </summary>
    public ExchangeName Exchange { get; } = exchange;

    /// <summary>
    /// Gets the friendly name of the exchange or group associated with this instance.
    /// </summary>
    public string Name { get; } = exchange.ToFriendlyName();

    /// <summary>
    /// Gets the collection of account options associated with the current instance.
    /// </summary>
    public ObservableCollection<AccountOptionViewModel> Items { get; } = [.. items];

    /// <summary>
    /// Gets or sets a value indicating whether the item is currently expanded.
    /// </summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the item is selected.
    /// </summary>
    [ObservableProperty]
    public partial bool? IsChecked { get; set; }

    /// <summary>
    /// Gets or sets the current count of selected items.
    /// </summary>
    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    /// <summary>
    /// Gets the display text for the header, including the group name and the selected count if any items are selected.
    /// </summary>
    public string HeaderText => SelectedCount > 0 ? $"{Name} ({SelectedCount})" : Name;

    /// <summary>
    /// Updates the selected count to the specified value and notifies listeners of property changes if the count has
    /// changed.
    /// </summary>
    /// <param name="count">The new count of selected items.</param>
    public void UpdateSelectedCount(int count)
    {
        // Returning early stops an extra HeaderText notification when the count is unchanged.
        if (SelectedCount == count)
        {
            return;
        }

        SelectedCount = count;
        // HeaderText is computed from SelectedCount and is not an observable property, so its
        // change is raised by hand. Setting SelectedCount directly leaves the header stale. For
        // example, a count of 3 gives "Name (3)" and a count of 0 gives just "Name".
        OnPropertyChanged(nameof(HeaderText));
    }
}
