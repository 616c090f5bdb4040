/*
 * Configures a currency column: it puts a show/hide-currency toggle and a radio-style format
 * submenu ahead of the base column menu, and stores Format and CurrencyVisible as strings in a
 * settings dictionary. Subscriptions set up in the constructor keep the toggle's header text and
 * the format checkmarks in step with those properties, however they change. The format items live
 * in a shared dictionary that BuildMenuItems rebuilds on each call and Attach creates only while
 * it is still null.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using MITEVEX.Core.ViewModels.ViewModels.Common;

namespace MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;

public class CurrencyColumnSettingsViewModel : StandardColumnSettingsViewModel
{
    private readonly IMenuItemViewModel _showCurrencyMenuItem;

    private Dictionary<ColumnFormatting, IMenuItemViewModel>? _formatMenuItems;

    public CurrencyColumnSettingsViewModel()
    {
        // The lambda takes no argument, so bool is the command's result type (the newly set
        // value), not a parameter; each execution flips CurrencyVisible.
        ToggleCurrencyVisibleCommand = ReactiveCommand.Create<bool>(() => CurrencyVisible = !CurrencyVisible);
        // The menu items pass their own ColumnFormatting value as CommandParameter, which arrives
        // here as x.
        FormatCommand = ReactiveCommand.Create<ColumnFormatting>(x => Format = x);

        _showCurrencyMenuItem = new MenuItemViewModel { IconResourceName = "iconCurrency", Command = ToggleCurrencyVisibleCommand };
        // WhenAnyValue emits the current value on subscription, so the header is set once here and
        // again on every later change.
        this.WhenAnyValue(x => x.CurrencyVisible)
            .Do(_ => UpdateCurrencyMenuHeader())
            .Subscribe();

        // Buffer(2, 1) pairs each Format value with the one before it, so the first value alone
        // produces nothing; for a change from A to B the pair (A, B) unticks A and ticks B.
        this.WhenAnyValue(x => x.Format)
            .Buffer(2, 1)
            .Select(b => (Previous: b[0], Current: b[1]))
            .Do(x =>
            {
                // Changes made before any items exist are skipped; BuildMenuItems then sets
                // IsChecked from the current Format instead.
                if (_formatMenuItems != null)
                {
                    _formatMenuItems[x.Previous].IsChecked = false;
                    _formatMenuItems[x.Current].IsChecked = true;
                }
            })
            .Subscribe();
    }

    public ICommand ToggleCurrencyVisibleCommand { get; }
    public ICommand FormatCommand { get; }

    /// <summary>
    /// Base settings load first; each key here is applied only when TryGetValue succeeds, and
    /// setting Format also moves the checkmark through the subscription.
    /// </summary>
    public override void LoadSettings(IReadOnlyDictionary<string, string> settings)
    {
        base.LoadSettings(settings);

        if (this.TryGetValue("Format", settings, out ColumnFormatting format))
        {
            Format = format;
        }

        if (this.TryGetValue("CurrencyVisible", settings, out bool currencyVisible))
        {
            CurrencyVisible = currencyVisible;
        }
    }

    public override void SaveSettings(IDictionary<string, string> settings)
    {
        base.SaveSettings(settings);

        // Format is written as its enum member name and CurrencyVisible as "True" or "False".
        settings["Format"] = Format.ToString();
        settings["CurrencyVisible"] = CurrencyVisible.ToString();
    }

    protected override IEnumerable<IMenuItemViewModel> BuildMenuItems()
    {
        // Replaces any earlier dictionary on each call, so the Format subscription ticks only
        // items from the latest build; every enum value gets one radio item sharing FormatCommand,
        // with the value itself as parameter.
        _formatMenuItems = Enum.GetValues<ColumnFormatting>()
            .Select(x => new KeyValuePair<ColumnFormatting, IMenuItemViewModel>(x, new MenuItemViewModel
            {
                Header = x.GetDescription(),
                Command = FormatCommand,
                CommandParameter = x,
                OptionType = OptionType.RadioBox,
                IsChecked = x == Format,
            }))
            .ToDictionary();

        // Order: currency toggle, separator, format submenu, then the base items.
        return new IMenuItemViewModel[]
        {
            _showCurrencyMenuItem,
            MenuItemViewModel.Separator,
            new MenuItemViewModel
            {
                Header = "Format Column",
                IconResourceName = "iconFormat",
                MenuItems = _formatMenuItems.Values.ToList(),
            },
        }.Concat(base.BuildMenuItems());
    }

    public override void Attach(ColumnHeaderViewModel column)
    {
        base.Attach(column);

        // Creates the dictionary only when none exists, so Format changes keep ticking any items
        // built earlier.
        _formatMenuItems ??= Enum.GetValues<ColumnFormatting>()
            .Select(x => new KeyValuePair<ColumnFormatting, IMenuItemViewModel>(x, new MenuItemViewModel
            {
                Header = x.GetDescription(),
                Command = FormatCommand,
                CommandParameter = x,
                OptionType = OptionType.RadioBox,
            }))
            .ToDictionary();

        UpdateCurrencyMenuHeader();
    }

    private void UpdateCurrencyMenuHeader()
    {
        _showCurrencyMenuItem.Header = CurrencyVisible ? "Hide Currency" : "Show Currency";
    }
}
