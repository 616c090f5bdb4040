/*
 * A named group of coin options with an expanded flag, a nullable check state and a count of
 * selected items. The count is appended to the header text when it is nonzero.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public partial class CoinGroupViewModel : ViewModelBase
{
    public CoinGroupViewModel(string name, IEnumerable<CoinOptionViewModel> items)
    {
        Name = name;
        Items = new ObservableCollection<CoinOptionViewModel>(items);
    }

    public string Name { get; }
    public ObservableCollection<CoinOptionViewModel> Items { get; }

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    public partial bool? IsChecked { get; set; }

    [ObservableProperty]
    private int _selectedCount;

    public string HeaderText => SelectedCount > 0 ? $"{Name} ({SelectedCount})" : Name;

    /// <summary>
    /// HeaderText is computed and SelectedCount has no attribute linking the two, so the change is
    /// raised by hand here. An equal count returns early and raises nothing. For example, with Name
    /// "Majors" and a count of 3, the header reads "Majors (3)".
    /// </summary>
    public void UpdateSelectedCount(int count)
    {
        if (SelectedCount == count)
            return;
        SelectedCount = count;
        OnPropertyChanged(nameof(HeaderText));
    }
}
