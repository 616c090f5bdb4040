/*
 * Configures an exchange column by placing an icon show/hide toggle and a separator ahead of the
 * base column menu and persisting IconVisible in the settings dictionary. A constructor
 * subscription rewrites the toggle's header whenever IconVisible changes, and Attach refreshes it
 * again after base attachment.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using MITEVEX.Core.ViewModels.ViewModels.Common;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

public class ExchangeColumnSettingsViewModel : StandardColumnSettingsViewModel
{
    private readonly MenuItemViewModel _showIconMenuItem;

    public ICommand ToggleIconCommand { get; }

    public ExchangeColumnSettingsViewModel()
    {
        // Each execution flips IconVisible; bool is the command's result type, not a parameter.
        ToggleIconCommand = ReactiveCommand.Create<bool>(() => IconVisible = !IconVisible);

        _showIconMenuItem = new MenuItemViewModel { IconResourceName = "iconCurrency", Command = ToggleIconCommand };
        this.WhenAnyValue(x => x.IconVisible)
            .Do(_ => UpdateIconMenuHeader())
            .Subscribe();
    }

    /// <summary>
    /// Base settings load first; IconVisible changes only when TryGetValue succeeds, otherwise the
    /// current value stays.
    /// </summary>
    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        base.LoadSettings(settings);

        if (this.TryGetValue("IconVisible", settings, out bool iconVisible))
        {
            IconVisible = iconVisible;
        }
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        base.SaveSettings(settings);

        settings["IconVisible"] = IconVisible.ToString();
    }

    /// <summary>
    /// Toggle first, then separator, then the base items in their own order.
    /// </summary>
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
