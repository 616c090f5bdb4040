/*
 * Adds a number format to the base column settings: it is loaded from and saved under the "Format"
 * key, and a "Format Column" submenu lists every ColumnFormatting value as a single-choice item.
 * Picking an item runs SetFormatCommand, which assigns Format. Each item's check mark is taken
 * from Format when the menu is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

/// <summary>
/// Settings of a decimal column: the column menu offers the number formats as a single choice,
/// and Format is saved with the layout.
/// </summary>
public partial class DecimalColumnSettingsViewModel : StandardColumnSettingsViewModel
{
    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        base.LoadSettings(settings);
        // If the key is absent or TryGetValue reports failure, Format keeps the value it already
        // had.
        if (TryGetValue("Format", settings, out ColumnFormatting format))
            Format = format;
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        base.SaveSettings(settings);
        // This is the enum's ToString text under the same key that LoadSettings reads back.
        settings["Format"] = Format.ToString();
    }

    /// <summary>
    /// RelayCommand generates SetFormatCommand from this method, and the menu items bind to it.
    /// </summary>
    [RelayCommand]
    private void SetFormat(ColumnFormatting format) => Format = format;

    protected override IEnumerable<IMenuItemViewModel> BuildMenuItems() =>
        new IMenuItemViewModel[]
        {
            new MenuItemViewModelImpl
            {
                Header = "Format Column",
                IconResourceName = "iconFormat",
                MenuItems = Enum.GetValues<ColumnFormatting>()
                    .Select(format => (IMenuItemViewModel)new MenuItemViewModelImpl
                    {
                        Header = format.GetDescription(),
                        Command = SetFormatCommand,
                        CommandParameter = format,
                        OptionType = OptionType.Single,
                        IsChecked = format == Format,
                    })
                    .ToList(),
            },
        }.Concat(base.BuildMenuItems());
}
