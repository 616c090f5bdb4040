/*
 * Adds to the standard column settings a toggle for showing an icon, offered as the first entry of
 * the column's menu and persisted under the key "IconVisible". The menu entry's header follows
 * IconVisible through a subscription, so it reads "Hide Icon" or "Show Icon" whatever changes the
 * value.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using MITEVEX.Core.ViewModels.ViewModels.Common;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

public class CoinColumnSettingsViewModel : StandardColumnSettingsViewModel {
    private readonly MenuItemViewModel _showIconMenuItem;

    public CoinColumnSettingsViewModel() {
        // The lambda returns the toggled value, which becomes the command's output.
        ToggleIconCommand = ReactiveCommand.Create<bool>(() => IconVisible = !IconVisible);

        _showIconMenuItem = new MenuItemViewModel {
            IconResourceName = "iconCurrency",
            Command = ToggleIconCommand,
        };

        // WhenAnyValue also emits the current value on subscribe, so the header is set here at
        // construction.
        this.WhenAnyValue(x => x.IconVisible)
            .Do(_ => UpdateIconMenuHeader())
            .Subscribe();
    }

    public ICommand ToggleIconCommand { get; }

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings) {
        base.LoadSettings(settings);

        // The current value is kept unless TryGetValue succeeds.
        if (this.TryGetValue(nameof(IconVisible), settings, out bool iconVisible)) {
            IconVisible = iconVisible;
        }
    }

    public override void SaveSettings(IDictionary<string, string> settings) {
        base.SaveSettings(settings);

        settings[nameof(IconVisible)] = IconVisible.ToString();
    }

    protected override IEnumerable<IMenuItemViewModel> BuildMenuItems() {
        return [
            _showIconMenuItem,
            MenuItemViewModel.Separator,
            .. base.BuildMenuItems()
        ];
    }

    public override void Attach(ColumnHeaderViewModel column) {
        base.Attach(column);
        UpdateIconMenuHeader();
    }

    private void UpdateIconMenuHeader() {
        _showIconMenuItem.Header = IconVisible ? "Hide Icon" : "Show Icon";
    }
}
