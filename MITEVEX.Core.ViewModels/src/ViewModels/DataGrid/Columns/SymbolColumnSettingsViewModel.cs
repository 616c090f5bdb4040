/*
 * Configures a symbol column: an icon show/hide toggle and a separator go ahead of the base column
 * menu, and IconVisible and IsFullCellTradeStyle are saved to and loaded from the settings
 * dictionary. IsFullCellTradeStyle has no menu item here, so this class changes it only when
 * loading settings. A constructor subscription keeps the toggle's header matching IconVisible, and
 * Attach refreshes it after base attachment.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using MITEVEX.Core.ViewModels.ViewModels.Common;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

public class SymbolColumnSettingsViewModel : StandardColumnSettingsViewModel
{
    private readonly MenuItemViewModel _showIconMenuItem;

    public ICommand ToggleIconCommand { get; }

    public SymbolColumnSettingsViewModel()
    {
        ToggleIconCommand = ReactiveCommand.Create<bool>(() => IconVisible = !IconVisible);

        _showIconMenuItem = new MenuItemViewModel { IconResourceName = "iconCurrency", Command = ToggleIconCommand };
        this.WhenAnyValue(x => x.IconVisible)
            .Do(_ => UpdateIconMenuHeader())
            .Subscribe();
    }

    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        base.LoadSettings(settings);

        // Each key is applied only when TryGetValue succeeds, so a missing key keeps the current
        // value; base settings are loaded first.
        if (this.TryGetValue("IconVisible", settings, out bool iconVisible))
        {
            IconVisible = iconVisible;
        }

        if (this.TryGetValue("IsFullCellTradeStyle", settings, out bool isFullCellTradeStyle))
        {
            IsFullCellTradeStyle = isFullCellTradeStyle;
        }
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        base.SaveSettings(settings);

        // Both flags are written as "True" or "False".
        settings["IconVisible"] = IconVisible.ToString();
        settings["IsFullCellTradeStyle"] = IsFullCellTradeStyle.ToString();
    }

    protected override IEnumerable<IMenuItemViewModel> BuildMenuItems()
    {
        return new IMenuItemViewModel[]
        {
            _showIconMenuItem,
            MenuItemViewModel.Separator,
        }.Concat(base.BuildMenuItems());
    }

    public override void Attach(ColumnHeaderViewModel column)
    {
        base.Attach(column);

        UpdateIconMenuHeader();
    }

    private void UpdateIconMenuHeader()
    {
        _showIconMenuItem.Header = IconVisible ? "Hide Icon" : "Show Icon";
    }
}
