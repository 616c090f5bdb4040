/*
 * Per-column display settings: header, icon, resize and width options plus currency, icon and
 * number formatting flags, each an observable property generated by the CommunityToolkit source
 * generator. LoadSettings and SaveSettings round-trip the header, icon, resize and width options
 * through a string dictionary; the formatting flags are not part of it. BuildMenuItems assembles
 * the column's context menu from the header and data grid it belongs to, and ChooseColumnsAsync
 * backs the Choose Columns item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.Common;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Columns
{
    public partial class StandardColumnSettingsViewModel : ColumnSettingsViewModel
    {
        [ObservableProperty]
        public partial bool ShowHeader { get; set; } = true;

        [ObservableProperty]
        public partial bool ShowSortIcon { get; set; } = true;

        [ObservableProperty]
        public partial bool ShowSettingsIcon { get; set; } = true;

        [ObservableProperty]
        public partial bool CanUserResize { get; set; } = true;

        [ObservableProperty]
        public partial VirtualGrid.Common.GridLength? ColumnWidth { get; set; }

        [ObservableProperty]
        public partial double MinWidth { get; set; } = 30;

        [ObservableProperty]
        public partial double? MaxWidth { get; set; }

        [ObservableProperty]
        public partial bool CurrencyVisible { get; set; } = true;

        [ObservableProperty]
        public partial bool IconVisible { get; set; } = true;

        [ObservableProperty]
        public partial bool IsFullCellTradeStyle { get; set; }

        [ObservableProperty]
        public partial ColumnFormatting Format { get; set; } = ColumnFormatting.TwoDecimals;

        [ObservableProperty]
        public partial int PercentageDecimals { get; set; } = 2;

        /// <summary>
        /// Reads back the keys SaveSettings writes; a key that is missing keeps the current value.
        /// </summary>
        public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
        {
            if (TryGetValue("ShowHeader", settings, out bool showHeader))
                ShowHeader = showHeader;
            if (TryGetValue("ShowSortIcon", settings, out bool showSortIcon))
                ShowSortIcon = showSortIcon;
            if (TryGetValue("ShowSettingsIcon", settings, out bool showSettingsIcon))
                ShowSettingsIcon = showSettingsIcon;
            if (TryGetValue("CanUserResize", settings, out bool canUserResize))
                CanUserResize = canUserResize;
            if (TryGetValue("ColumnWidth", settings, out VirtualGrid.Common.GridLength columnWidth))
                ColumnWidth = columnWidth;
            if (TryGetValue("MinWidth", settings, out double minWidth))
                MinWidth = minWidth;
            // SaveSettings omits null widths, so loading never sets ColumnWidth or MaxWidth back
            // to null; a value already present stays.
            if (TryGetValue("MaxWidth", settings, out double maxWidth))
                MaxWidth = maxWidth;
        }

        public override void SaveSettings(IDictionary<string, string> settings)
        {
            // bool.ToString writes True or False.
            settings["ShowHeader"] = ShowHeader.ToString();
            settings["ShowSortIcon"] = ShowSortIcon.ToString();
            settings["ShowSettingsIcon"] = ShowSettingsIcon.ToString();
            settings["CanUserResize"] = CanUserResize.ToString();

            if (ColumnWidth.HasValue)
            {
                settings["ColumnWidth"] = ColumnWidth.Value.ToString();
            }

            // Invariant culture keeps the decimal point fixed, so 30.5 is saved as 30.5 on any
            // locale.
            settings["MinWidth"] = MinWidth.ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (MaxWidth.HasValue)
            {
                settings["MaxWidth"] = MaxWidth.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The generator names the command ChooseColumnsCommand, dropping the Async suffix.
        /// </summary>
        [RelayCommand]
        private Task ChooseColumnsAsync()
        {
            // Without a header or data grid the command completes immediately.
            return Header?.DataGrid?.ChooseColumnsAsync() ?? Task.CompletedTask;
        }

        protected override IEnumerable<Common.IMenuItemViewModel> BuildMenuItems()
        {
            // When no grid is attached, arranging counts as allowed, so the menu is still built.
            if (Header?.DataGrid?.Settings.UserCanArrangeColumns ?? true)
            {
                List<Common.IMenuItemViewModel> menuItems = new();
                bool canBeHidden = Header?.CanBeHidden ?? true;
                // Keeps at least one column visible; with no grid the count is 0, so Hide Column
                // is left out too. Example: two visible columns allow hiding, one does not.
                if ((Header?.DataGrid?.VisibleColumns?.Count() ?? 0) <= 1)
                {
                    canBeHidden = false;
                }

                if (canBeHidden)
                {
                    menuItems.Add(new Common.MenuItemViewModelImpl { Header = "Hide Column", IconResourceName = "iconHiddenOutline", Command = HideColumnCommand });
                }

                // Choose Columns appears only when the grid has a handler to open the chooser.
                if (Header?.DataGrid != null && (Header?.DataGrid?.HasChooseColumnsHandler ?? false))
                {
                    menuItems.Add(new Common.MenuItemViewModelImpl { Header = "Choose Columns", IconResourceName = "iconChooseColumns", Command = ChooseColumnsCommand });
                }

                return menuItems;
            }

            // Returned when the grid forbids arranging columns, giving an empty menu.
            return Array.Empty<Common.IMenuItemViewModel>();
        }
    }
}
