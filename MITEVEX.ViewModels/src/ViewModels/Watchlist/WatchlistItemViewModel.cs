using ReactiveUI;
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.ViewModels.Helpers;
using GlobalServices = MITEVEX.Utilities.GlobalServices;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;
using EngineModels = MITEVEX.Models.EngineModels;
using WebService = MITEVEX.WebService;

namespace MITEVEX.ViewModels.ViewModels.Watchlist;

/// <summary>
/// A single row in the *Watchlist* grid.
/// </summary>
public sealed class WatchlistItemViewModel : VirtualGrid.Common.VirtualizedRowViewModel<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int>, IMenuItemsProvider
{
    /// <summary>
    /// Until SetServices runs, this field is null. Building a menu before then throws inside the
    /// try block of BuildMenuItems and yields an empty menu.
    /// </summary>
    WatchlistGridViewModel _gridViewModel = null!;
    /// <summary>
    /// Optional. When absent, the single-row trade items are left out of the context menu.
    /// </summary>
    ICanRequestToTrade? _canRequestToTrade;
    /// <summary>
    /// Set by SetServices. The remove command checks it for null before use.
    /// </summary>
    IFavouriteInstrumentsService _favouriteInstrumentsService = null!;
    /// <summary>
    /// Optional extra entry shown for a single non-group selection. It is owned by the caller and
    /// shared, so its CommandParameter is overwritten on each menu build.
    /// </summary>
    MenuItemViewModel? _extraTradeMenuItem;

    /// <summary>
    /// Column handles are resolved once per type. ApplyPresentationCore reads each property's value
    /// from the projection through these handles, so each handle has to stay paired with the
    /// property it fills.
    /// </summary>
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, int> __UniqueIdColumn = SWWatchlistGridMetadata.Columns.UniqueId;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<WebService.Models.ExchangeName>> __ExchangeNameColumn = SWWatchlistGridMetadata.Columns.ExchangeName;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<WebService.Models.ExchangeSite>> __SiteColumn = SWWatchlistGridMetadata.Columns.Site;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<EngineModels.InstrumentKind>> __TypeColumn = SWWatchlistGridMetadata.Columns.Type;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> __SymbolSWColumn = SWWatchlistGridMetadata.Columns.SymbolSW;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> __SymbolExchangeColumn = SWWatchlistGridMetadata.Columns.SymbolExchange;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue> __SymbolDisplayColumn = SWWatchlistGridMetadata.Columns.SymbolDisplay;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, string> __UnderlyingColumn = SWWatchlistGridMetadata.Columns.Underlying;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __LastPriceColumn = SWWatchlistGridMetadata.Columns.LastPrice;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __MarkPriceColumn = SWWatchlistGridMetadata.Columns.MarkPrice;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __IndexPriceColumn = SWWatchlistGridMetadata.Columns.IndexPrice;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<decimal>> __Change24HColumn = SWWatchlistGridMetadata.Columns.Change24H;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __Volume24HrInDefaultCurrencyColumn = SWWatchlistGridMetadata.Columns.Volume24HrInDefaultCurrency;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __Volume24HInUserCurrencyColumn = SWWatchlistGridMetadata.Columns.Volume24HInUserCurrency;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __High24HColumn = SWWatchlistGridMetadata.Columns.High24H;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __Low24HColumn = SWWatchlistGridMetadata.Columns.Low24H;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __OpenInterestInDefaultQuantityCurrencyColumn = SWWatchlistGridMetadata.Columns.OpenInterestInDefaultQuantityCurrency;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __OpenInterestInUserCurrencyColumn = SWWatchlistGridMetadata.Columns.OpenInterestInUserCurrency;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<decimal>> __FundingColumn = SWWatchlistGridMetadata.Columns.Funding;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<global::System.DateTime>> __FundingTimeColumn = SWWatchlistGridMetadata.Columns.FundingTime;
    static readonly VirtualGrid.Common.DisplayColumn<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int, global::System.Nullable<decimal>> __FundingAPRColumn = SWWatchlistGridMetadata.Columns.FundingAPR;


    /// <inheritdoc cref="IMenuItemsProvider.BuildMenuItems" />
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
    {
        try
        {
            // Items are added in the order they should appear: trade items, then the extra trade
            // item, then remove.
            var menuItems = Enumerable.Empty<IMenuItemViewModel>();

            // The selection is copied once, when the menu is built. The remove command below
            // captures this copy, so it acts on the rows that were selected when the menu opened,
            // even if the selection changes before the item is clicked.
            var selection = _gridViewModel.DataGrid.SelectedRows.ToList();
            // An empty selection yields an empty menu, with no remove item.
            if (selection.Count == 0)
                return menuItems;

            // Trade actions need exactly one non-group row. A multi-row selection or a single
            // group row gets only the remove item.
            if (selection.Count == 1 && !selection.Single().IsGroup)
            {
                if (_canRequestToTrade is not null)
                {
                    // The trade items are built for this row's SymbolDisplay, using the grid's
                    // instrument link provider.
                    menuItems = menuItems.Concat(ContextMenuHelpers.GetTradeInstrumentMenuItems(_canRequestToTrade, _gridViewModel.InstrumentLinkMenuProvider, this.SymbolDisplay));
                }

                if (_extraTradeMenuItem is not null)
                {
                    // The same menu item instance is reused on every build, so its parameter is
                    // reset here each time. After a build it holds the SymbolSW of the row whose
                    // menu was built last.
                    _extraTradeMenuItem.CommandParameter = SymbolSW;
                    menuItems = menuItems.Append(_extraTradeMenuItem);
                }
            }

            // The remove item is added for every non-empty selection, including groups and
            // multi-row selections. It always comes last, after the trade items and the extra
            // item.
            menuItems = menuItems.Append(new MenuItemViewModel
            {
                Header = "Remove Item(s)",
                IconResourceName = "iconDeleteBin",
                Command = ReactiveCommand.CreateFromTask(async () =>
                {
                    // Any failure while resolving or removing is logged here and not rethrown, so
                    // the command itself never completes with an exception.
                    try
                    {
                        // The selection may contain group rows. The helper is given the grid's
                        // descendant-row lookup and returns the child items the action applies to.
                        // The second element of the result is not used here.
                        var (selectedChildItems, _) = await SWDataGridHelpers.GetChildItemsForAction(
                            selection,
                            _gridViewModel.DataGrid.Grid.GetDescendantRows);

                        // The ids go into a set, so an instance reached twice (for example a row
                        // selected directly and also under a selected group) is passed on once.
                        // Selecting a group with children 4 and 7 plus row 7 itself gives {4, 7}.
                        var selectedIds = selectedChildItems
                            .Select(x => x.UniqueId)
                            .ToHashSet();

                        // If no favourites service was injected, the command runs and removes
                        // nothing.
                        if (_favouriteInstrumentsService is not null)
                            await _favouriteInstrumentsService.RemoveFavourites(selectedIds);
                    }
                    catch (Exception ex)
                    {
                        // The error is logged under the name of BuildMenuItems even though it
                        // happened when the command ran.
                        await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
                    }
                })
            });

            return menuItems;
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
            // A failure while building returns an empty menu rather than a partial one.
            return Array.Empty<IMenuItemViewModel>();
        }
    }

    /// <summary>
    /// Injects external services.
    /// </summary>
    public void SetServices(WatchlistGridViewModel gridViewModel, IFavouriteInstrumentsService favouriteInstrumentsService, ICanRequestToTrade? canRequestToTrade = null, MenuItemViewModel? extraTradeMenuItem = null)
    {
        // Calling this again replaces all four services. Passing null for the optional ones
        // removes the trade items or the extra item from later menus.
        this._gridViewModel = gridViewModel;
        this._favouriteInstrumentsService = favouriteInstrumentsService;
        this._canRequestToTrade = canRequestToTrade;
        this._extraTradeMenuItem = extraTradeMenuItem;
    }

    /// <summary>
    /// The column metadata for *UniqueId* in *Watchlist* grid.
    /// </summary>
    public int UniqueId { get; private set; }

    /// <summary>
    /// The column metadata for *ExchangeName* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<WebService.Models.ExchangeName> ExchangeName { get; private set; }

    /// <summary>
    /// The column metadata for *Site* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<WebService.Models.ExchangeSite> Site { get; private set; }

    /// <summary>
    /// The column metadata for *Type* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<EngineModels.InstrumentKind> Type { get; private set; }

    /// <summary>
    /// The column metadata for *SymbolSW* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue SymbolSW { get; private set; }

    /// <summary>
    /// The column metadata for *SymbolExchange* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue SymbolExchange { get; private set; }

    /// <summary>
    /// The column metadata for *SymbolDisplay* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue SymbolDisplay { get; private set; }

    /// <summary>
    /// The column metadata for *Underlying* in *Watchlist* grid.
    /// </summary>
    public string Underlying { get; private set; }

    /// <summary>
    /// The column metadata for *LastPrice* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue LastPrice { get; private set; }

    /// <summary>
    /// The column metadata for *MarkPrice* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue MarkPrice { get; private set; }

    /// <summary>
    /// The column metadata for *IndexPrice* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue IndexPrice { get; private set; }

    /// <summary>
    /// The column metadata for *Change24H* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<decimal> Change24H { get; private set; }

    /// <summary>
    /// The column metadata for *Volume24HrInDefaultCurrency* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue Volume24HrInDefaultCurrency { get; private set; }

    /// <summary>
    /// The column metadata for *Volume24HInUserCurrency* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue Volume24HInUserCurrency { get; private set; }

    /// <summary>
    /// The column metadata for *High24H* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue High24H { get; private set; }

    /// <summary>
    /// The column metadata for *Low24H* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue Low24H { get; private set; }

    /// <summary>
    /// The column metadata for *OpenInterestInDefaultQuantityCurrency* in *Watchlist
    /// * grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue OpenInterestInDefaultQuantityCurrency { get; private set; }

    /// <summary>
    /// The column metadata for *OpenInterestInUserCurrency* in *Watchlist* grid.
    /// </summary>
    public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue OpenInterestInUserCurrency { get; private set; }

    /// <summary>
    /// The column metadata for *Funding* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<decimal> Funding { get; private set; }

    /// <summary>
    /// The column metadata for *FundingTime* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<global::System.DateTime> FundingTime { get; private set; }

    /// <summary>
    /// The column metadata for *FundingAPR* in *Watchlist* grid.
    /// </summary>
    public global::System.Nullable<decimal> FundingAPR { get; private set; }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="UniqueId"/> property as its value changes. The type of the element
    /// provided by this Observable is the declared type of the bound property.The value will
    /// only be pushed when if the object's notification is sufficient to indicate a change
    /// has taken place. In the case of Property Changed Events, this property name must be
    /// empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<int> ObserveUniqueId()
    {
        // The name string has to equal the property name exactly. Renaming the property without
        // changing this string stops the observable from matching its change notifications.
        return new PropertyObservable<int>(this, "UniqueId", static source => ((WatchlistItemViewModel)source).UniqueId, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="ExchangeName"/> property as its value changes. The type of the element
    /// provided by this Observable is the declared type of the bound property.The value will
    /// only be pushed when if the object's notification is sufficient to indicate a change
    /// has taken place. In the case of Property Changed Events, this property name must be
    /// empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<WebService.Models.ExchangeName>> ObserveExchangeName()
    {
        // As with UniqueId, this string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<WebService.Models.ExchangeName>>(this, "ExchangeName", static source => ((WatchlistItemViewModel)source).ExchangeName, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Site"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<WebService.Models.ExchangeSite>> ObserveSite()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<WebService.Models.ExchangeSite>>(this, "Site", static source => ((WatchlistItemViewModel)source).Site, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Type"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<EngineModels.InstrumentKind>> ObserveType()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<EngineModels.InstrumentKind>>(this, "Type", static source => ((WatchlistItemViewModel)source).Type, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="SymbolSW"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> ObserveSymbolSW()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue>(this, "SymbolSW", static source => ((WatchlistItemViewModel)source).SymbolSW, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="SymbolExchange"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> ObserveSymbolExchange()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue>(this, "SymbolExchange", static source => ((WatchlistItemViewModel)source).SymbolExchange, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="SymbolDisplay"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue> ObserveSymbolDisplay()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue>(this, "SymbolDisplay", static source => ((WatchlistItemViewModel)source).SymbolDisplay, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Underlying"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<string> ObserveUnderlying()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<string>(this, "Underlying", static source => ((WatchlistItemViewModel)source).Underlying, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="LastPrice"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveLastPrice()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "LastPrice", static source => ((WatchlistItemViewModel)source).LastPrice, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="MarkPrice"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveMarkPrice()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "MarkPrice", static source => ((WatchlistItemViewModel)source).MarkPrice, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="IndexPrice"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveIndexPrice()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "IndexPrice", static source => ((WatchlistItemViewModel)source).IndexPrice, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Change24H"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<decimal>> ObserveChange24H()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<decimal>>(this, "Change24H", static source => ((WatchlistItemViewModel)source).Change24H, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Volume24HrInDefaultCurrency"/> property as its value changes. The type
    /// of the element provided by this Observable is the declared type of the bound property.The
    /// value will only be pushed when if the object's notification is sufficient to indicate
    /// a change has taken place. In the case of Property Changed Events, this property name
    /// must be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveVolume24HrInDefaultCurrency()
    {
        // The string must match the property name exactly, including the "Hr" spelling that
        // differs from Volume24HInUserCurrency.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "Volume24HrInDefaultCurrency", static source => ((WatchlistItemViewModel)source).Volume24HrInDefaultCurrency, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Volume24HInUserCurrency"/> property as its value changes. The type of the
    /// element provided by this Observable is the declared type of the bound property.The
    /// value will only be pushed when if the object's notification is sufficient to indicate
    /// a change has taken place. In the case of Property Changed Events, this property name
    /// must be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveVolume24HInUserCurrency()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "Volume24HInUserCurrency", static source => ((WatchlistItemViewModel)source).Volume24HInUserCurrency, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="High24H"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveHigh24H()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "High24H", static source => ((WatchlistItemViewModel)source).High24H, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Low24H"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveLow24H()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "Low24H", static source => ((WatchlistItemViewModel)source).Low24H, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="OpenInterestInDefaultQuantityCurrency"/> property as its value changes. The
    /// type of the element provided by this Observable is the declared type of the bound property.The
    /// value will only be pushed when if the object's notification is sufficient to indicate
    /// a change has taken place. In the case of Property Changed Events, this property name
    /// must be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveOpenInterestInDefaultQuantityCurrency()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "OpenInterestInDefaultQuantityCurrency", static source => ((WatchlistItemViewModel)source).OpenInterestInDefaultQuantityCurrency, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="OpenInterestInUserCurrency"/> property as its value changes. The type of the
    /// element provided by this Observable is the declared type of the bound property.The
    /// value will only be pushed when if the object's notification is sufficient to indicate
    /// a change has taken place. In the case of Property Changed Events, this property name
    /// must be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveOpenInterestInUserCurrency()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "OpenInterestInUserCurrency", static source => ((WatchlistItemViewModel)source).OpenInterestInUserCurrency, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="Funding"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<decimal>> ObserveFunding()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<decimal>>(this, "Funding", static source => ((WatchlistItemViewModel)source).Funding, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="FundingTime"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<global::System.DateTime>> ObserveFundingTime()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<global::System.DateTime>>(this, "FundingTime", static source => ((WatchlistItemViewModel)source).FundingTime, true);
    }

    /// <summary>
    /// Gets an Observable sequence that provides notifications of the value of the <see
    /// cref="FundingAPR"/> property as its value changes. The type of the element provided
    /// by this Observable is the declared type of the bound property.The value will only
    /// be pushed when if the object's notification is sufficient to indicate a change has
    /// taken place. In the case of Property Changed Events, this property name must
    /// be empty or exactly match the property being watched.
    /// </summary>
    public global::System.IObservable<global::System.Nullable<decimal>> ObserveFundingAPR()
    {
        // The string must match the property name exactly.
        return new PropertyObservable<global::System.Nullable<decimal>>(this, "FundingAPR", static source => ((WatchlistItemViewModel)source).FundingAPR, true);
    }

    /// <summary>
    /// Applies projected column values to this row.
    /// </summary>
    protected override void ApplyPresentationCore(VirtualGrid.Common.RowPresentation<MITEVEX.Models.UIModels.Watchlist.WatchlistItem, int> projection, bool replacedInstance)
    {
        // The base runs first. The replacedInstance flag is only passed to it, and every column
        // below is reassigned whether or not the instance was replaced.
        base.ApplyPresentationCore(projection, replacedInstance);
        // UniqueId is the id that the remove command collects and passes to RemoveFavourites.
        UniqueId = projection.GetProjectedValue(__UniqueIdColumn);
        ExchangeName = projection.GetProjectedValue(__ExchangeNameColumn);
        Site = projection.GetProjectedValue(__SiteColumn);
        Type = projection.GetProjectedValue(__TypeColumn);
        // SymbolSW is also used as the extra trade item's command parameter when the menu is
        // built.
        SymbolSW = projection.GetProjectedValue(__SymbolSWColumn);
        SymbolExchange = projection.GetProjectedValue(__SymbolExchangeColumn);
        // SymbolDisplay is the value the trade menu items are built from.
        SymbolDisplay = projection.GetProjectedValue(__SymbolDisplayColumn);
        Underlying = projection.GetProjectedValue(__UnderlyingColumn);
        LastPrice = projection.GetProjectedValue(__LastPriceColumn);
        MarkPrice = projection.GetProjectedValue(__MarkPriceColumn);
        IndexPrice = projection.GetProjectedValue(__IndexPriceColumn);
        Change24H = projection.GetProjectedValue(__Change24HColumn);
        // The property and column names use "Hr" here but "H" in the user-currency variant below,
        // so take care when searching or renaming.
        Volume24HrInDefaultCurrency = projection.GetProjectedValue(__Volume24HrInDefaultCurrencyColumn);
        Volume24HInUserCurrency = projection.GetProjectedValue(__Volume24HInUserCurrencyColumn);
        High24H = projection.GetProjectedValue(__High24HColumn);
        Low24H = projection.GetProjectedValue(__Low24HColumn);
        OpenInterestInDefaultQuantityCurrency = projection.GetProjectedValue(__OpenInterestInDefaultQuantityCurrencyColumn);
        OpenInterestInUserCurrency = projection.GetProjectedValue(__OpenInterestInUserCurrencyColumn);
        Funding = projection.GetProjectedValue(__FundingColumn);
        FundingTime = projection.GetProjectedValue(__FundingTimeColumn);
        FundingAPR = projection.GetProjectedValue(__FundingAPRColumn);
    }
}
