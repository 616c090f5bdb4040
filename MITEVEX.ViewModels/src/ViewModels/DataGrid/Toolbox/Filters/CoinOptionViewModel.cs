/*
 * One selectable coin entry with a display currency, a name and a flag marking it as "other",
 * which hides its icon. It keeps a private list of coin ids that can be replaced in place.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public partial class CoinOptionViewModel : ViewModelBase
{
    private readonly List<string> _coinIds;

    public CoinOptionViewModel(string displayCurrency, string name, IReadOnlyList<string> coinIds, bool isOther)
    {
        DisplayCurrency = displayCurrency;
        Name = name;
        IsOther = isOther;
        // The ids are copied, so later changes to the caller's list do not reach this option.
        _coinIds = new List<string>(coinIds);
    }

    public string DisplayCurrency { get; }
    public string Name { get; }
    public bool IsOther { get; }
    public bool IsThreeState => false;
    public bool ShowIcon => !IsOther;

    public IReadOnlyList<string> CoinIds => _coinIds;

    [ObservableProperty]
    public partial bool? IsChecked { get; set; }

    /// <summary>
    /// The list is cleared and refilled rather than replaced, so the object returned by CoinIds
    /// stays the same instance.
    /// </summary>
    public void UpdateCoinIds(IReadOnlyList<string> coinIds)
    {
        _coinIds.Clear();
        _coinIds.AddRange(coinIds);
    }
}
