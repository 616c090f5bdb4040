/*
 * Presents one position row in a virtualized grid and builds its right-click menu. When the grid
 * applies a new presentation, ApplyPresentationCore copies each projected column value into a
 * matching read-only property, using column descriptors read once from
 * SWPositionGridMetadata.Columns. The Observe methods expose those properties as observables,
 * looked up by name. BuildMenuItems reads the grid's current selection through the
 * PositionsGridViewModel handed to SetServices, so SetServices must run before any menu is built.
 * Menu commands capture the selection and the state worked out when the menu was built, and act on
 * them only when clicked.
 */
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Binding.Observables;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Positions;

/// <summary>
/// Row view model typed on SWPositionDTO and int, the same pair every column descriptor and the
/// presentation hook use. The base class supplies Row, and IMenuItemsProvider is how the grid asks
/// this row for context menu entries.
/// </summary>
public sealed class SWPositionDTOViewModel : VirtualizedRowViewModel<SWPositionDTO, int>, IMenuItemsProvider
{
    /// <summary>
    /// Opens the details dialog for this instance's row. It is created once in the constructor and
    /// passed to the details entries of every menu this instance builds, so all those menus share
    /// one command object.
    /// </summary>
    public ICommand DetailsCommand { get; }
    /// <summary>
    /// Written only by SetServices and read by every BuildMenuItems call and by the menu commands.
    /// While it is null, BuildMenuItems throws as soon as it reads the grid's selection, and its
    /// catch turns that into a logged error and an empty menu.
    /// </summary>
    PositionsGridViewModel _gridViewModel;
    /// <summary>
    /// Only creates DetailsCommand. The grid link arrives later through SetServices, and the row
    /// data arrives through ApplyPresentationCore, so neither is available here.
    /// </summary>
    public SWPositionDTOViewModel()
    {
        // The lambda reads Row when the command runs, not when it is created, so the dialog shows
        // whatever row this instance holds at the moment of the click.
        DetailsCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            // With no row, or a row whose Tag is null, the command completes without showing
            // anything. Otherwise the Tag object itself is what the dialog displays, titled
            // Position Details with DialogSize(600, 800).
            if (Row?.Tag != null)
                await ContextMenuHelpers.ShowDetailsDialog(Row.Tag, "Position Details", new DialogSize(600, 800));
        });
    }

    /// <summary>
    /// Links this row to the grid view model that owns the selection, favourites and close actions.
    /// It only stores the reference, and a later call replaces the earlier one. Every menu built
    /// afterwards uses whichever grid was set last.
    /// </summary>
    public void SetServices(PositionsGridViewModel gridViewModel)
    {
        _gridViewModel = gridViewModel;
    }

    /// <summary>
    /// Builds the menu from the grid's whole selection, not from this row alone. Entries come in
    /// this order: the two close items; the trade instrument items when exactly one non-group row
    /// is selected; the favourite toggle; then, for that same single-row case, Adjust Margin, a
    /// separator, and the details and conversion items. Example: with two rows selected, or one
    /// group row, the menu has three entries. With one plain row it has all of them. Any exception
    /// while building is logged and gives an empty menu.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
    {
        // The catch below covers the work done in this block: both settings reads, the selection
        // read, each menu item constructor and each helper call made while the menu is being
        // built.
        try
        {
            // Starts from an empty sequence that Concat and Append extend step by step. Each step
            // wraps the previous sequence instead of copying into a list, so the caller sees the
            // entries in the order they are added.
            var items = Enumerable.Empty<IMenuItemViewModel>();
            var settings = DesktopServices.UISettingsService.GetUISettingsClone();

            // The defaults are read again on each menu build, so the close items get the
            // parameters in effect when the menu opens, not the ones that applied when this row
            // was created.
            var tradingDefaultsSettings = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();

            // Both close items below receive this same value. How the parameters are applied is
            // left to CreateClosePositionsMenuItem.
            var closeAlgoConfigs = tradingDefaultsSettings.ClosePositionsAlgoParams;
            // ToList takes a snapshot of the selected rows when the menu is built. Every lambda
            // below captures this list, so the close, favourite and conversion commands act on the
            // rows selected when the menu opened, even if the selection changes before the click.
            var selection = _gridViewModel.DataGrid.SelectedRows.ToList();

            // With nothing selected the menu is empty and no commands are set up. Otherwise the
            // two close items come first. Each gets an async lambda that calls
            // GetChildItemsForAction on the snapshot with the grid's GetDescendantRows and keeps
            // only Item1 of the result. The rows to close are therefore resolved whenever
            // CreateClosePositionsMenuItem invokes that lambda, not here.
            if (selection.Count == 0)
                return items;

            // ---------------- Close actions ----------------
            items = items.Concat(new[]
            {
                _gridViewModel.CreateClosePositionsMenuItem(
                    "Close Position(s)",
                    async () => (await selection.GetChildItemsForAction(_gridViewModel.DataGrid.Grid.GetDescendantRows)).Item1,
                    closeAlgoConfigs,
                    useAutomation: false,
                    icon: "iconClosePositions"),
            });

            // Same rows and algo parameters as the plain close item. Only useAutomation is true.
            items = items.Concat(new[]
            {
                _gridViewModel.CreateClosePositionsMenuItem(
                    "Close with Automation",
                    async () => (await selection.GetChildItemsForAction(_gridViewModel.DataGrid.Grid.GetDescendantRows)).Item1,
                    closeAlgoConfigs,
                    useAutomation: true,
                    icon: "iconAutomations"),
            });

            // -------------- Trade instrument ---------------
            if (selection.Count == 1 && !selection.Single().IsGroup)
                items = items.Concat(ContextMenuHelpers.GetTradeInstrumentMenuItems(_gridViewModel, _gridViewModel.InstrumentLinkMenuProvider, SymbolDisplay));

            // ---------------- Favourite ----------------
            var allAreFavourites = selection.Select(x => _gridViewModel.DataGrid.Grid.GetDescendantRows(x.EffectiveKey))
                                            .All(x => x.All(y => DesktopServices.FavouriteInstrumentsService.IsFavourite(y.InstrumentHashCode)));

            // allAreFavourites, worked out just above, asks GetDescendantRows for each selected
            // row's EffectiveKey and requires every returned row's InstrumentHashCode to be a
            // favourite. Example: a group with three children, one of them not a favourite, gives
            // false, so the entry reads Add Favorite(s). Because All is true for an empty
            // sequence, a selected row whose GetDescendantRows yields nothing counts as all
            // favourites. The flag is fixed when the menu is built, and this command does not
            // recheck it.
            var toggleFavouriteCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // Failures while resolving rows or changing favourites are logged here, so they
                // end the command normally instead of propagating out of the ReactiveCommand.
                try
                {
                    // The rows are resolved again at click time from the captured snapshot, in the
                    // same way as the close items, and only Item1 is kept.
                    var selectedItems = (await selection.GetChildItemsForAction(_gridViewModel.DataGrid.Grid.GetDescendantRows)).Item1;
                    // The build-time flag picks the action. With mixed favourites, the whole
                    // resolved list goes to AddFavourites. RemoveFavourites is used only when
                    // every resolved row was already a favourite when the menu was built.
                    if (allAreFavourites)
                        await _gridViewModel.RemoveFavourites(selectedItems);
                    else
                        await _gridViewModel.AddFavourites(selectedItems);
                }
                catch (Exception ex)
                {
                    // Awaited, so the log call completes before the command finishes.
                    await GlobalServices.Logger.Error_UI(ex);
                }
            });

            // The header and icon describe what a click will do: remove, with the outline icon,
            // when all rows are favourites; add, with the filled icon, otherwise.
            items = items.Append(new MenuItemViewModel
            {
                Header = allAreFavourites ? "Remove Favorite(s)" : "Add Favorite(s)",
                IconResourceName = allAreFavourites ? "iconFavoritesOutline" : "iconFavoritesFilled",
                Command = toggleFavouriteCommand,
            });

            // ---------------- Instrument actions ----------------
            if (selection.Count == 1 && !selection.Single().IsGroup)
            {
                // Adjust Margin and every entry after it appear only when exactly one non-group
                // row is selected. This command reads this instance's own CanAdjustMargin and Row
                // when clicked, not those of the selected row.
                items = items.Append(new MenuItemViewModel
                {
                    Header = "Adjust Margin",
                    IconResourceName = "iconAdjustMargin",
                    Command = ReactiveCommand.CreateFromTask(async () =>
                    {
                        // Failures in either dialog or in building the margin view model are
                        // logged here rather than faulting the command.
                        try
                        {
                            // CanAdjustMargin has three states, and null makes the click a silent
                            // no-op: no dialog opens and nothing is logged.
                            if (CanAdjustMargin == null)
                                return;

                            // false shows a fixed explanation with a single OK button and stops.
                            // Only true goes on to the margin dialog.
                            if (CanAdjustMargin == false)
                            {
                                await DesktopServices.WindowDialogService.ShowDialog("Not Supported", "Margin transfers on positions are currently only available for positions in Isolated Margin mode on Binance, Bybit and Hyperliquid.\r\n\r\nIf support for other exchanges is required please get in touch with us at: support@desk.example", "OK");
                                // Returning right after the message means no margin view model is
                                // created for a row flagged false.
                                return;
                            }

                            // CanAdjustMargin is written only by ApplyPresentationCore, so
                            // reaching this line means a presentation has been applied. The view
                            // model receives this instance's Row as it stands.
                            var viewModel = new AdjustPositionMarginViewModel(Row);

                            // The dialog has an empty title and Confirm and Cancel buttons. Its
                            // result is not inspected here, so this command simply ends once the
                            // dialog closes.
                            await DesktopServices.WindowDialogService.ShowDialog("", viewModel, "Confirm", "Cancel");
                        }
                        catch (Exception ex)
                        {
                            // Same handling as the other commands: the error is logged, and the
                            // click leaves no further trace.
                            await GlobalServices.Logger.Error_UI(ex);
                        }
                    })
                });

                // Separates the position actions above from the details and conversion entries
                // that follow.
                items = items.Append(MenuItemViewModel.Separator);

                // -------------- Other actions ---------------
                items = items.Concat(ContextMenuHelpers.GetDetailsAndCurrencyConversionMenuItems(DetailsCommand,
                                                                                                ReactiveCommand.CreateFromTask(async () =>
                                                                                                {
                                                                                                    // Uses the Row of the single selected row, which in
                                                                                                    // this branch is the only selected non-group row,
                                                                                                    // and passes the grid's DataGrid with it. The
                                                                                                    // details entry, by contrast, goes through
                                                                                                    // DetailsCommand and so uses this instance's Row.
                                                                                                    await ContextMenuHelpers.ShowConversionsDialog(selection.Single().Row, _gridViewModel.DataGrid);
                                                                                                })));
            }

            // Returns the chained sequence as it stands; nothing is turned into a list here.
            return items;
        }
        catch (Exception ex)
        {
            // The method is synchronous, so the log call is started but not awaited here. The
            // empty result replaces any entries gathered before the failure.
            GlobalServices.Logger.Error_UI(ex);
            return [];
        }
    }

    #region View Properties - ReactiveMetadataPropertyGenerator Generated

    /// <summary>
    /// Each view property below has a private setter that only ApplyPresentationCore writes, so
    /// each holds the value from the latest presentation. Non-nullable value types keep their
    /// defaults until the first presentation; for example, UniqueId reads 0.
    /// </summary>
    public int UniqueId
    {
        get;
        private set;
    }

    /// <summary>
    /// Declared nullable, so a projection with no exchange stores null rather than some other
    /// placeholder value.
    /// </summary>
    public ExchangeName? Exchange
    {
        get;
        private set;
    }

    public ExchangeSite? Site
    {
        get;
        private set;
    }

    public string? AccountName
    {
        get;
        private set;
    }

    public SymbolValue SymbolSW
    {
        get;
        private set;
    }

    public SymbolValue SymbolExchange
    {
        get;
        private set;
    }

    /// <summary>
    /// This is the value BuildMenuItems passes to the trade instrument items when a single
    /// non-group row is selected.
    /// </summary>
    public SymbolDisplayValue SymbolDisplay
    {
        get;
        private set;
    }

    public PositionSide? Side
    {
        get;
        private set;
    }

    public InstrumentKind? Type
    {
        get;
        private set;
    }

    public CurrencyValue QuantityExchange
    {
        get;
        private set;
    }

    public CurrencyValue EntryQuantityInCurrentUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue CurrentValueUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue EntryPriceQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarkPriceQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue UnrealisedPnLUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue LiquidationPriceQuoteCurrency
    {
        get;
        private set;
    }

    public string? LiquidationPercentageFromMark
    {
        get;
        private set;
    }

    public MarginMode? MarginMode
    {
        get;
        private set;
    }

    public decimal? Leverage
    {
        get;
        private set;
    }

    public DateTime? ExpiryDateTime
    {
        get;
        private set;
    }

    /// <summary>
    /// Non-nullable, unlike Leverage, so it reads 0 until the first presentation sets it.
    /// </summary>
    public decimal Delta
    {
        get;
        private set;
    }

    public string? BaseCurrency
    {
        get;
        private set;
    }

    public string? QuoteCurrency
    {
        get;
        private set;
    }

    public string? UserCurrency
    {
        get;
        private set;
    }

    public string? SettlementCurrency
    {
        get;
        private set;
    }

    public string? QuantityExchangeUnit
    {
        get;
        private set;
    }

    /// <summary>
    /// Also a plain decimal, reading 0 before any presentation. It cannot carry a missing value the
    /// way the nullable decimals can.
    /// </summary>
    public decimal Multiplier
    {
        get;
        private set;
    }

    public CurrencyValue EntryQuantityBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue EntryQuantityQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue ExposureBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue ExposureQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue ExposureUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue LastPriceQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue UnrealisedPnLBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue UnrealisedPnLQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue UnrealisedPnLSettlementCurrency
    {
        get;
        private set;
    }

    public CurrencyValue RealisedPnLBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue RealisedPnLQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue RealisedPnLUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue RealisedPnLSettlementCurrency
    {
        get;
        private set;
    }

    public CurrencyValue TotalPnLBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue TotalPnLQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue TotalPnLUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue TotalPnLSettlementCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginInitialBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginInitialQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginInitialUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginInitialSettlementCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginMaintenanceBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginMaintenanceQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginMaintenanceUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginMaintenanceSettlementCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginTotalBaseCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginTotalQuoteCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginTotalUserCurrency
    {
        get;
        private set;
    }

    public CurrencyValue MarginTotalSettlementCurrency
    {
        get;
        private set;
    }

    /// <summary>
    /// Non-nullable DateTime, so until the first presentation it reads DateTime.MinValue rather
    /// than null.
    /// </summary>
    public DateTime LastUpdateTimeUtc
    {
        get;
        private set;
    }

    public BuySell? BuySell
    {
        get;
        private set;
    }

    public decimal? ROIExchange
    {
        get;
        private set;
    }

    public decimal? ROMSW
    {
        get;
        private set;
    }

    public decimal? RON
    {
        get;
        private set;
    }

    public decimal? PercentageOfOpenInterest
    {
        get;
        private set;
    }

    public CurrencyValue InstrumentOpenInterest
    {
        get;
        private set;
    }

    public string? ApiKeyUniqueId
    {
        get;
        private set;
    }

    /// <summary>
    /// Three-state flag that the Adjust Margin command reads at click time. null does nothing,
    /// false shows the not-supported message, and true opens the margin dialog. It stays null until
    /// a presentation sets it.
    /// </summary>
    public bool? CanAdjustMargin
    {
        get;
        private set;
    }

    /// <summary>
    /// Column descriptors read once per type from SWPositionGridMetadata.Columns before the class
    /// is first used. The last type argument of each matches the property it feeds, so
    /// GetProjectedValue returns that property's type without a cast. Each property has exactly one
    /// descriptor, listed in the same order as the properties.
    /// </summary>
    private static readonly DisplayColumn<SWPositionDTO, int, int> __UniqueIdColumn = SWPositionGridMetadata.Columns.UniqueId;
    private static readonly DisplayColumn<SWPositionDTO, int, ExchangeName?> __ExchangeColumn = SWPositionGridMetadata.Columns.Exchange;
    private static readonly DisplayColumn<SWPositionDTO, int, ExchangeSite?> __SiteColumn = SWPositionGridMetadata.Columns.Site;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __AccountNameColumn = SWPositionGridMetadata.Columns.AccountName;
    private static readonly DisplayColumn<SWPositionDTO, int, SymbolValue> __SymbolSWColumn = SWPositionGridMetadata.Columns.SymbolSW;
    private static readonly DisplayColumn<SWPositionDTO, int, SymbolValue> __SymbolExchangeColumn = SWPositionGridMetadata.Columns.SymbolExchange;
    private static readonly DisplayColumn<SWPositionDTO, int, SymbolDisplayValue> __SymbolDisplayColumn = SWPositionGridMetadata.Columns.SymbolDisplay;
    private static readonly DisplayColumn<SWPositionDTO, int, PositionSide?> __SideColumn = SWPositionGridMetadata.Columns.Side;
    private static readonly DisplayColumn<SWPositionDTO, int, InstrumentKind?> __TypeColumn = SWPositionGridMetadata.Columns.Type;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __QuantityExchangeColumn = SWPositionGridMetadata.Columns.QuantityExchange;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __EntryQuantityInCurrentUserCurrencyColumn = SWPositionGridMetadata.Columns.EntryQuantityInCurrentUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __CurrentValueUserCurrencyColumn = SWPositionGridMetadata.Columns.CurrentValueUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __EntryPriceQuoteCurrencyColumn = SWPositionGridMetadata.Columns.EntryPriceQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarkPriceQuoteCurrencyColumn = SWPositionGridMetadata.Columns.MarkPriceQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __UnrealisedPnLUserCurrencyColumn = SWPositionGridMetadata.Columns.UnrealisedPnLUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __LiquidationPriceQuoteCurrencyColumn = SWPositionGridMetadata.Columns.LiquidationPriceQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __LiquidationPercentageFromMarkColumn = SWPositionGridMetadata.Columns.LiquidationPercentageFromMark;
    private static readonly DisplayColumn<SWPositionDTO, int, MarginMode?> __MarginModeColumn = SWPositionGridMetadata.Columns.MarginMode;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal?> __LeverageColumn = SWPositionGridMetadata.Columns.Leverage;
    private static readonly DisplayColumn<SWPositionDTO, int, DateTime?> __ExpiryDateTimeColumn = SWPositionGridMetadata.Columns.ExpiryDateTime;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal> __DeltaColumn = SWPositionGridMetadata.Columns.Delta;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __BaseCurrencyColumn = SWPositionGridMetadata.Columns.BaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __QuoteCurrencyColumn = SWPositionGridMetadata.Columns.QuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __UserCurrencyColumn = SWPositionGridMetadata.Columns.UserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __SettlementCurrencyColumn = SWPositionGridMetadata.Columns.SettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __QuantityExchangeUnitColumn = SWPositionGridMetadata.Columns.QuantityExchangeUnit;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal> __MultiplierColumn = SWPositionGridMetadata.Columns.Multiplier;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __EntryQuantityBaseCurrencyColumn = SWPositionGridMetadata.Columns.EntryQuantityBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __EntryQuantityQuoteCurrencyColumn = SWPositionGridMetadata.Columns.EntryQuantityQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __ExposureBaseCurrencyColumn = SWPositionGridMetadata.Columns.ExposureBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __ExposureQuoteCurrencyColumn = SWPositionGridMetadata.Columns.ExposureQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __ExposureUserCurrencyColumn = SWPositionGridMetadata.Columns.ExposureUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __LastPriceQuoteCurrencyColumn = SWPositionGridMetadata.Columns.LastPriceQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __UnrealisedPnLBaseCurrencyColumn = SWPositionGridMetadata.Columns.UnrealisedPnLBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __UnrealisedPnLQuoteCurrencyColumn = SWPositionGridMetadata.Columns.UnrealisedPnLQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __UnrealisedPnLSettlementCurrencyColumn = SWPositionGridMetadata.Columns.UnrealisedPnLSettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __RealisedPnLBaseCurrencyColumn = SWPositionGridMetadata.Columns.RealisedPnLBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __RealisedPnLQuoteCurrencyColumn = SWPositionGridMetadata.Columns.RealisedPnLQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __RealisedPnLUserCurrencyColumn = SWPositionGridMetadata.Columns.RealisedPnLUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __RealisedPnLSettlementCurrencyColumn = SWPositionGridMetadata.Columns.RealisedPnLSettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __TotalPnLBaseCurrencyColumn = SWPositionGridMetadata.Columns.TotalPnLBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __TotalPnLQuoteCurrencyColumn = SWPositionGridMetadata.Columns.TotalPnLQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __TotalPnLUserCurrencyColumn = SWPositionGridMetadata.Columns.TotalPnLUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __TotalPnLSettlementCurrencyColumn = SWPositionGridMetadata.Columns.TotalPnLSettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginInitialBaseCurrencyColumn = SWPositionGridMetadata.Columns.MarginInitialBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginInitialQuoteCurrencyColumn = SWPositionGridMetadata.Columns.MarginInitialQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginInitialUserCurrencyColumn = SWPositionGridMetadata.Columns.MarginInitialUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginInitialSettlementCurrencyColumn = SWPositionGridMetadata.Columns.MarginInitialSettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginMaintenanceBaseCurrencyColumn = SWPositionGridMetadata.Columns.MarginMaintenanceBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginMaintenanceQuoteCurrencyColumn = SWPositionGridMetadata.Columns.MarginMaintenanceQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginMaintenanceUserCurrencyColumn = SWPositionGridMetadata.Columns.MarginMaintenanceUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginMaintenanceSettlementCurrencyColumn = SWPositionGridMetadata.Columns.MarginMaintenanceSettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginTotalBaseCurrencyColumn = SWPositionGridMetadata.Columns.MarginTotalBaseCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginTotalQuoteCurrencyColumn = SWPositionGridMetadata.Columns.MarginTotalQuoteCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginTotalUserCurrencyColumn = SWPositionGridMetadata.Columns.MarginTotalUserCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __MarginTotalSettlementCurrencyColumn = SWPositionGridMetadata.Columns.MarginTotalSettlementCurrency;
    private static readonly DisplayColumn<SWPositionDTO, int, DateTime> __LastUpdateTimeUtcColumn = SWPositionGridMetadata.Columns.LastUpdateTimeUtc;
    private static readonly DisplayColumn<SWPositionDTO, int, BuySell?> __BuySellColumn = SWPositionGridMetadata.Columns.BuySell;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal?> __ROIExchangeColumn = SWPositionGridMetadata.Columns.ROIExchange;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal?> __ROMSWColumn = SWPositionGridMetadata.Columns.ROMSW;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal?> __RONColumn = SWPositionGridMetadata.Columns.RON;
    private static readonly DisplayColumn<SWPositionDTO, int, decimal?> __PercentageOfOpenInterestColumn = SWPositionGridMetadata.Columns.PercentageOfOpenInterest;
    private static readonly DisplayColumn<SWPositionDTO, int, CurrencyValue> __InstrumentOpenInterestColumn = SWPositionGridMetadata.Columns.InstrumentOpenInterest;
    private static readonly DisplayColumn<SWPositionDTO, int, string?> __ApiKeyUniqueIdColumn = SWPositionGridMetadata.Columns.ApiKeyUniqueId;
    /// <summary>
    /// Feeds CanAdjustMargin. The bool? argument lets the projection deliver the null state that
    /// the Adjust Margin command treats as a no-op.
    /// </summary>
    private static readonly DisplayColumn<SWPositionDTO, int, bool?> __CanAdjustMarginColumn = SWPositionGridMetadata.Columns.CanAdjustMargin;

    /// <summary>
    /// Each Observe method builds a new observable on every call, with nothing cached. The property
    /// is identified by nameof, so renaming a property keeps the observable bound to it. The
    /// selector casts the source back to this type, so it must only be used with this instance.
    /// Each observable emits the present value first, then only changed values.
    /// </summary>
    public IObservable<int> ObserveUniqueId() =>
        new PropertyObservable<int>(this, nameof(UniqueId), source => ((SWPositionDTOViewModel)source).UniqueId, distinctUntilChanged: true);

    /// <summary>
    /// Same pattern as ObserveUniqueId. Here the element type matches the property's nullable
    /// declaration exactly.
    /// </summary>
    public IObservable<ExchangeName?> ObserveExchange() =>
        new PropertyObservable<ExchangeName?>(this, nameof(Exchange), source => ((SWPositionDTOViewModel)source).Exchange, distinctUntilChanged: true);

    public IObservable<ExchangeSite?> ObserveSite() =>
        new PropertyObservable<ExchangeSite?>(this, nameof(Site), source => ((SWPositionDTOViewModel)source).Site, distinctUntilChanged: true);

    public IObservable<string?> ObserveAccountName() =>
        new PropertyObservable<string?>(this, nameof(AccountName), source => ((SWPositionDTOViewModel)source).AccountName, distinctUntilChanged: true);

    /// <summary>
    /// The element type is written SymbolValue? while the property is declared SymbolValue, and the
    /// selector's result converts to it implicitly. ObserveSymbolExchange follows the same pattern.
    /// </summary>
    public IObservable<SymbolValue?> ObserveSymbolSW() =>
        new PropertyObservable<SymbolValue?>(this, nameof(SymbolSW), source => ((SWPositionDTOViewModel)source).SymbolSW, distinctUntilChanged: true);

    public IObservable<SymbolValue?> ObserveSymbolExchange() =>
        new PropertyObservable<SymbolValue?>(this, nameof(SymbolExchange), source => ((SWPositionDTOViewModel)source).SymbolExchange, distinctUntilChanged: true);

    /// <summary>
    /// Same pattern with SymbolDisplayValue: the observable is typed on the nullable form while the
    /// property is not.
    /// </summary>
    public IObservable<SymbolDisplayValue?> ObserveSymbolDisplay() =>
        new PropertyObservable<SymbolDisplayValue?>(this, nameof(SymbolDisplay), source => ((SWPositionDTOViewModel)source).SymbolDisplay, distinctUntilChanged: true);

    public IObservable<PositionSide?> ObserveSide() =>
        new PropertyObservable<PositionSide?>(this, nameof(Side), source => ((SWPositionDTOViewModel)source).Side, distinctUntilChanged: true);

    public IObservable<InstrumentKind?> ObserveType() =>
        new PropertyObservable<InstrumentKind?>(this, nameof(Type), source => ((SWPositionDTOViewModel)source).Type, distinctUntilChanged: true);

    /// <summary>
    /// Like every CurrencyValue observable in this class, the element type is CurrencyValue? while
    /// the property is declared CurrencyValue.
    /// </summary>
    public IObservable<CurrencyValue?> ObserveQuantityExchange() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(QuantityExchange), source => ((SWPositionDTOViewModel)source).QuantityExchange, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveEntryQuantityInCurrentUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(EntryQuantityInCurrentUserCurrency), source => ((SWPositionDTOViewModel)source).EntryQuantityInCurrentUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveCurrentValueUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(CurrentValueUserCurrency), source => ((SWPositionDTOViewModel)source).CurrentValueUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveEntryPriceQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(EntryPriceQuoteCurrency), source => ((SWPositionDTOViewModel)source).EntryPriceQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarkPriceQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarkPriceQuoteCurrency), source => ((SWPositionDTOViewModel)source).MarkPriceQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveUnrealisedPnLUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(UnrealisedPnLUserCurrency), source => ((SWPositionDTOViewModel)source).UnrealisedPnLUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveLiquidationPriceQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(LiquidationPriceQuoteCurrency), source => ((SWPositionDTOViewModel)source).LiquidationPriceQuoteCurrency, distinctUntilChanged: true);

    public IObservable<string?> ObserveLiquidationPercentageFromMark() =>
        new PropertyObservable<string?>(this, nameof(LiquidationPercentageFromMark), source => ((SWPositionDTOViewModel)source).LiquidationPercentageFromMark, distinctUntilChanged: true);

    public IObservable<MarginMode?> ObserveMarginMode() =>
        new PropertyObservable<MarginMode?>(this, nameof(MarginMode), source => ((SWPositionDTOViewModel)source).MarginMode, distinctUntilChanged: true);

    public IObservable<decimal?> ObserveLeverage() =>
        new PropertyObservable<decimal?>(this, nameof(Leverage), source => ((SWPositionDTOViewModel)source).Leverage, distinctUntilChanged: true);

    public IObservable<DateTime?> ObserveExpiryDateTime() =>
        new PropertyObservable<DateTime?>(this, nameof(ExpiryDateTime), source => ((SWPositionDTOViewModel)source).ExpiryDateTime, distinctUntilChanged: true);

    /// <summary>
    /// One of the few observables typed on a non-nullable value, matching Delta's plain decimal
    /// declaration.
    /// </summary>
    public IObservable<decimal> ObserveDelta() =>
        new PropertyObservable<decimal>(this, nameof(Delta), source => ((SWPositionDTOViewModel)source).Delta, distinctUntilChanged: true);

    public IObservable<string?> ObserveBaseCurrency() =>
        new PropertyObservable<string?>(this, nameof(BaseCurrency), source => ((SWPositionDTOViewModel)source).BaseCurrency, distinctUntilChanged: true);

    public IObservable<string?> ObserveQuoteCurrency() =>
        new PropertyObservable<string?>(this, nameof(QuoteCurrency), source => ((SWPositionDTOViewModel)source).QuoteCurrency, distinctUntilChanged: true);

    public IObservable<string?> ObserveUserCurrency() =>
        new PropertyObservable<string?>(this, nameof(UserCurrency), source => ((SWPositionDTOViewModel)source).UserCurrency, distinctUntilChanged: true);

    public IObservable<string?> ObserveSettlementCurrency() =>
        new PropertyObservable<string?>(this, nameof(SettlementCurrency), source => ((SWPositionDTOViewModel)source).SettlementCurrency, distinctUntilChanged: true);

    public IObservable<string?> ObserveQuantityExchangeUnit() =>
        new PropertyObservable<string?>(this, nameof(QuantityExchangeUnit), source => ((SWPositionDTOViewModel)source).QuantityExchangeUnit, distinctUntilChanged: true);

    public IObservable<decimal> ObserveMultiplier() =>
        new PropertyObservable<decimal>(this, nameof(Multiplier), source => ((SWPositionDTOViewModel)source).Multiplier, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveEntryQuantityBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(EntryQuantityBaseCurrency), source => ((SWPositionDTOViewModel)source).EntryQuantityBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveEntryQuantityQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(EntryQuantityQuoteCurrency), source => ((SWPositionDTOViewModel)source).EntryQuantityQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveExposureBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(ExposureBaseCurrency), source => ((SWPositionDTOViewModel)source).ExposureBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveExposureQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(ExposureQuoteCurrency), source => ((SWPositionDTOViewModel)source).ExposureQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveExposureUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(ExposureUserCurrency), source => ((SWPositionDTOViewModel)source).ExposureUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveLastPriceQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(LastPriceQuoteCurrency), source => ((SWPositionDTOViewModel)source).LastPriceQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveUnrealisedPnLBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(UnrealisedPnLBaseCurrency), source => ((SWPositionDTOViewModel)source).UnrealisedPnLBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveUnrealisedPnLQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(UnrealisedPnLQuoteCurrency), source => ((SWPositionDTOViewModel)source).UnrealisedPnLQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveUnrealisedPnLSettlementCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(UnrealisedPnLSettlementCurrency), source => ((SWPositionDTOViewModel)source).UnrealisedPnLSettlementCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveRealisedPnLBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(RealisedPnLBaseCurrency), source => ((SWPositionDTOViewModel)source).RealisedPnLBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveRealisedPnLQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(RealisedPnLQuoteCurrency), source => ((SWPositionDTOViewModel)source).RealisedPnLQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveRealisedPnLUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(RealisedPnLUserCurrency), source => ((SWPositionDTOViewModel)source).RealisedPnLUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveRealisedPnLSettlementCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(RealisedPnLSettlementCurrency), source => ((SWPositionDTOViewModel)source).RealisedPnLSettlementCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveTotalPnLBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(TotalPnLBaseCurrency), source => ((SWPositionDTOViewModel)source).TotalPnLBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveTotalPnLQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(TotalPnLQuoteCurrency), source => ((SWPositionDTOViewModel)source).TotalPnLQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveTotalPnLUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(TotalPnLUserCurrency), source => ((SWPositionDTOViewModel)source).TotalPnLUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveTotalPnLSettlementCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(TotalPnLSettlementCurrency), source => ((SWPositionDTOViewModel)source).TotalPnLSettlementCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginInitialBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginInitialBaseCurrency), source => ((SWPositionDTOViewModel)source).MarginInitialBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginInitialQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginInitialQuoteCurrency), source => ((SWPositionDTOViewModel)source).MarginInitialQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginInitialUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginInitialUserCurrency), source => ((SWPositionDTOViewModel)source).MarginInitialUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginInitialSettlementCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginInitialSettlementCurrency), source => ((SWPositionDTOViewModel)source).MarginInitialSettlementCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginMaintenanceBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginMaintenanceBaseCurrency), source => ((SWPositionDTOViewModel)source).MarginMaintenanceBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginMaintenanceQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginMaintenanceQuoteCurrency), source => ((SWPositionDTOViewModel)source).MarginMaintenanceQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginMaintenanceUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginMaintenanceUserCurrency), source => ((SWPositionDTOViewModel)source).MarginMaintenanceUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginMaintenanceSettlementCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginMaintenanceSettlementCurrency), source => ((SWPositionDTOViewModel)source).MarginMaintenanceSettlementCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginTotalBaseCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginTotalBaseCurrency), source => ((SWPositionDTOViewModel)source).MarginTotalBaseCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginTotalQuoteCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginTotalQuoteCurrency), source => ((SWPositionDTOViewModel)source).MarginTotalQuoteCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginTotalUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginTotalUserCurrency), source => ((SWPositionDTOViewModel)source).MarginTotalUserCurrency, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveMarginTotalSettlementCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(MarginTotalSettlementCurrency), source => ((SWPositionDTOViewModel)source).MarginTotalSettlementCurrency, distinctUntilChanged: true);

    /// <summary>
    /// Typed on plain DateTime, so before the first presentation its current value is
    /// DateTime.MinValue.
    /// </summary>
    public IObservable<DateTime> ObserveLastUpdateTimeUtc() =>
        new PropertyObservable<DateTime>(this, nameof(LastUpdateTimeUtc), source => ((SWPositionDTOViewModel)source).LastUpdateTimeUtc, distinctUntilChanged: true);

    public IObservable<BuySell?> ObserveBuySell() =>
        new PropertyObservable<BuySell?>(this, nameof(BuySell), source => ((SWPositionDTOViewModel)source).BuySell, distinctUntilChanged: true);

    public IObservable<decimal?> ObserveROIExchange() =>
        new PropertyObservable<decimal?>(this, nameof(ROIExchange), source => ((SWPositionDTOViewModel)source).ROIExchange, distinctUntilChanged: true);

    public IObservable<decimal?> ObserveROMSW() =>
        new PropertyObservable<decimal?>(this, nameof(ROMSW), source => ((SWPositionDTOViewModel)source).ROMSW, distinctUntilChanged: true);

    public IObservable<decimal?> ObserveRON() =>
        new PropertyObservable<decimal?>(this, nameof(RON), source => ((SWPositionDTOViewModel)source).RON, distinctUntilChanged: true);

    public IObservable<decimal?> ObservePercentageOfOpenInterest() =>
        new PropertyObservable<decimal?>(this, nameof(PercentageOfOpenInterest), source => ((SWPositionDTOViewModel)source).PercentageOfOpenInterest, distinctUntilChanged: true);

    public IObservable<CurrencyValue?> ObserveInstrumentOpenInterest() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(InstrumentOpenInterest), source => ((SWPositionDTOViewModel)source).InstrumentOpenInterest, distinctUntilChanged: true);

    public IObservable<string?> ObserveApiKeyUniqueId() =>
        new PropertyObservable<string?>(this, nameof(ApiKeyUniqueId), source => ((SWPositionDTOViewModel)source).ApiKeyUniqueId, distinctUntilChanged: true);

    /// <summary>
    /// Streams CanAdjustMargin, including changes back to null, with the same name-based lookup as
    /// the others.
    /// </summary>
    public IObservable<bool?> ObserveCanAdjustMargin() =>
        new PropertyObservable<bool?>(this, nameof(CanAdjustMargin), source => ((SWPositionDTOViewModel)source).CanAdjustMargin, distinctUntilChanged: true);

    /// <summary>
    /// Override of the base presentation hook. replacedInstance is only forwarded to the base. The
    /// method then copies each column's projected value into its property, one assignment per
    /// descriptor, in declaration order.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<SWPositionDTO, int> projection, bool replacedInstance)
    {
        // The base call comes first, so any base state tied to the new projection is updated
        // before these properties change.
        base.ApplyPresentationCore(projection, replacedInstance);

        // The trailing ! only silences nullable warnings at compile time. Whatever
        // GetProjectedValue returns, null included, is stored unchanged.
        UniqueId = projection.GetProjectedValue(__UniqueIdColumn)!;
        Exchange = projection.GetProjectedValue(__ExchangeColumn)!;
        Site = projection.GetProjectedValue(__SiteColumn)!;
        AccountName = projection.GetProjectedValue(__AccountNameColumn)!;
        SymbolSW = projection.GetProjectedValue(__SymbolSWColumn)!;
        SymbolExchange = projection.GetProjectedValue(__SymbolExchangeColumn)!;
        // BuildMenuItems later hands the value stored here to the trade instrument items.
        SymbolDisplay = projection.GetProjectedValue(__SymbolDisplayColumn)!;
        Side = projection.GetProjectedValue(__SideColumn)!;
        Type = projection.GetProjectedValue(__TypeColumn)!;
        QuantityExchange = projection.GetProjectedValue(__QuantityExchangeColumn)!;
        EntryQuantityInCurrentUserCurrency = projection.GetProjectedValue(__EntryQuantityInCurrentUserCurrencyColumn)!;
        CurrentValueUserCurrency = projection.GetProjectedValue(__CurrentValueUserCurrencyColumn)!;
        EntryPriceQuoteCurrency = projection.GetProjectedValue(__EntryPriceQuoteCurrencyColumn)!;
        MarkPriceQuoteCurrency = projection.GetProjectedValue(__MarkPriceQuoteCurrencyColumn)!;
        UnrealisedPnLUserCurrency = projection.GetProjectedValue(__UnrealisedPnLUserCurrencyColumn)!;
        LiquidationPriceQuoteCurrency = projection.GetProjectedValue(__LiquidationPriceQuoteCurrencyColumn)!;
        LiquidationPercentageFromMark = projection.GetProjectedValue(__LiquidationPercentageFromMarkColumn)!;
        MarginMode = projection.GetProjectedValue(__MarginModeColumn)!;
        Leverage = projection.GetProjectedValue(__LeverageColumn)!;
        ExpiryDateTime = projection.GetProjectedValue(__ExpiryDateTimeColumn)!;
        Delta = projection.GetProjectedValue(__DeltaColumn)!;
        BaseCurrency = projection.GetProjectedValue(__BaseCurrencyColumn)!;
        QuoteCurrency = projection.GetProjectedValue(__QuoteCurrencyColumn)!;
        UserCurrency = projection.GetProjectedValue(__UserCurrencyColumn)!;
        SettlementCurrency = projection.GetProjectedValue(__SettlementCurrencyColumn)!;
        QuantityExchangeUnit = projection.GetProjectedValue(__QuantityExchangeUnitColumn)!;
        Multiplier = projection.GetProjectedValue(__MultiplierColumn)!;
        EntryQuantityBaseCurrency = projection.GetProjectedValue(__EntryQuantityBaseCurrencyColumn)!;
        EntryQuantityQuoteCurrency = projection.GetProjectedValue(__EntryQuantityQuoteCurrencyColumn)!;
        ExposureBaseCurrency = projection.GetProjectedValue(__ExposureBaseCurrencyColumn)!;
        ExposureQuoteCurrency = projection.GetProjectedValue(__ExposureQuoteCurrencyColumn)!;
        ExposureUserCurrency = projection.GetProjectedValue(__ExposureUserCurrencyColumn)!;
        LastPriceQuoteCurrency = projection.GetProjectedValue(__LastPriceQuoteCurrencyColumn)!;
        UnrealisedPnLBaseCurrency = projection.GetProjectedValue(__UnrealisedPnLBaseCurrencyColumn)!;
        UnrealisedPnLQuoteCurrency = projection.GetProjectedValue(__UnrealisedPnLQuoteCurrencyColumn)!;
        UnrealisedPnLSettlementCurrency = projection.GetProjectedValue(__UnrealisedPnLSettlementCurrencyColumn)!;
        RealisedPnLBaseCurrency = projection.GetProjectedValue(__RealisedPnLBaseCurrencyColumn)!;
        RealisedPnLQuoteCurrency = projection.GetProjectedValue(__RealisedPnLQuoteCurrencyColumn)!;
        RealisedPnLUserCurrency = projection.GetProjectedValue(__RealisedPnLUserCurrencyColumn)!;
        RealisedPnLSettlementCurrency = projection.GetProjectedValue(__RealisedPnLSettlementCurrencyColumn)!;
        TotalPnLBaseCurrency = projection.GetProjectedValue(__TotalPnLBaseCurrencyColumn)!;
        TotalPnLQuoteCurrency = projection.GetProjectedValue(__TotalPnLQuoteCurrencyColumn)!;
        TotalPnLUserCurrency = projection.GetProjectedValue(__TotalPnLUserCurrencyColumn)!;
        TotalPnLSettlementCurrency = projection.GetProjectedValue(__TotalPnLSettlementCurrencyColumn)!;
        MarginInitialBaseCurrency = projection.GetProjectedValue(__MarginInitialBaseCurrencyColumn)!;
        MarginInitialQuoteCurrency = projection.GetProjectedValue(__MarginInitialQuoteCurrencyColumn)!;
        MarginInitialUserCurrency = projection.GetProjectedValue(__MarginInitialUserCurrencyColumn)!;
        MarginInitialSettlementCurrency = projection.GetProjectedValue(__MarginInitialSettlementCurrencyColumn)!;
        MarginMaintenanceBaseCurrency = projection.GetProjectedValue(__MarginMaintenanceBaseCurrencyColumn)!;
        MarginMaintenanceQuoteCurrency = projection.GetProjectedValue(__MarginMaintenanceQuoteCurrencyColumn)!;
        MarginMaintenanceUserCurrency = projection.GetProjectedValue(__MarginMaintenanceUserCurrencyColumn)!;
        MarginMaintenanceSettlementCurrency = projection.GetProjectedValue(__MarginMaintenanceSettlementCurrencyColumn)!;
        MarginTotalBaseCurrency = projection.GetProjectedValue(__MarginTotalBaseCurrencyColumn)!;
        MarginTotalQuoteCurrency = projection.GetProjectedValue(__MarginTotalQuoteCurrencyColumn)!;
        MarginTotalUserCurrency = projection.GetProjectedValue(__MarginTotalUserCurrencyColumn)!;
        MarginTotalSettlementCurrency = projection.GetProjectedValue(__MarginTotalSettlementCurrencyColumn)!;
        // Assigned like the rest, with no check that the new time is later than the one already
        // held.
        LastUpdateTimeUtc = projection.GetProjectedValue(__LastUpdateTimeUtcColumn)!;
        BuySell = projection.GetProjectedValue(__BuySellColumn)!;
        ROIExchange = projection.GetProjectedValue(__ROIExchangeColumn)!;
        ROMSW = projection.GetProjectedValue(__ROMSWColumn)!;
        RON = projection.GetProjectedValue(__RONColumn)!;
        PercentageOfOpenInterest = projection.GetProjectedValue(__PercentageOfOpenInterestColumn)!;
        InstrumentOpenInterest = projection.GetProjectedValue(__InstrumentOpenInterestColumn)!;
        ApiKeyUniqueId = projection.GetProjectedValue(__ApiKeyUniqueIdColumn)!;
        // The last assignment; from here on, the Adjust Margin command sees the new flag on its
        // next click.
        CanAdjustMargin = projection.GetProjectedValue(__CanAdjustMarginColumn)!;
    }
    #endregion
}
