/*
 * Adds a percentage precision to the base column settings: it is loaded from and saved under the
 * "PercentageDecimals" key, and a "Decimal Places" submenu offers each count from 0 to MaxDecimals
 * as a single-choice item. Picking an item runs SetDecimalsCommand, which assigns
 * PercentageDecimals.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

/// <summary>
/// Settings of a percentage column: the column menu offers 0 to 4 decimal places as a single
/// choice, and PercentageDecimals is saved with the layout.
/// </summary>
public partial class PercentageColumnSettingsViewModel : StandardColumnSettingsViewModel
{
    /// <summary>
    /// Only the menu uses this bound; a loaded value is applied as it was read.
    /// </summary>
    private const int MaxDecimals = 4;

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        base.LoadSettings(settings);
        // If the key is absent or TryGetValue reports failure, PercentageDecimals keeps its
        // current value.
        if (TryGetValue("PercentageDecimals", settings, out int decimals))
            PercentageDecimals = decimals;
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        base.SaveSettings(settings);
        // The invariant culture keeps the saved text the same whatever the user's culture is.
        settings["PercentageDecimals"] = PercentageDecimals.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void SetDecimals(int decimals) => PercentageDecimals = decimals;

    protected override IEnumerable<IMenuItemViewModel> BuildMenuItems() =>
        new IMenuItemViewModel[]
        {
            new MenuItemViewModelImpl
            {
                // Enumerable.Range(0, MaxDecimals + 1) turns 4 into the five items 0, 1, 2, 3 and
                // 4.
                Header = "Decimal Places",
                IconResourceName = "iconFormat",
                MenuItems = Enumerable.Range(0, MaxDecimals + 1)
                    .Select(decimals => (IMenuItemViewModel)new MenuItemViewModelImpl
                    {
                        // IsChecked is evaluated once, when the menu is built, so exactly the item
                        // equal to PercentageDecimals at that moment is checked.
                        Header = decimals.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Command = SetDecimalsCommand,
                        CommandParameter = decimals,
                        OptionType = OptionType.Single,
                        IsChecked = decimals == PercentageDecimals,
                    })
                    .ToList(),
            },
        }.Concat(base.BuildMenuItems());
}
