/*
 * Row view model for one order in a virtualized orders grid. It copies column values from a
 * RowPresentation projection into read-only properties, exposes those properties as observables,
 * and builds the row's context menu. ApplyPresentationCore fills every property through the cached
 * SWOrderGridMetadata column descriptors, and the Observe methods read the same properties back by
 * name. SetServices must supply the grid view model and the order source before ActionCommand or
 * the menu commands can act; until then ActionCommand returns without effect. BuildMenuItems works
 * from the grid's current selection and can add a shared cancel, clear or remove action, a
 * favourite toggle, and, for a single non-group row, trading, details and conversion items.
 */
#region

using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using EngineModels = MITEVEX.Models.EngineModels;
#endregion

namespace MITEVEX.ViewModels.ViewModels.Orders;

public sealed class SWOrderDTOViewModel : VirtualizedRowViewModel<SWOrderDTO, int>, IMenuItemsProvider
{
	#region Constructors

	/// <summary>
	/// Grid that owns this row; null until SetServices runs. BuildMenuItems reads its selection,
	/// its descendant-row lookup and its favourite methods, and dereferences it without a null
	/// check, so a missing grid ends in the catch block with an empty menu.
	/// </summary>
	private OrdersGridViewModel _gridViewModel;
	/// <summary>
	/// Order source that carries out the cancel and clear actions; null until SetServices runs, and
	/// each command checks it before acting.
	/// </summary>
	private OrdersDTOSource _ordersDTOSource;

	public SWOrderDTOViewModel()
	{
		// Only rows with a non-null Tag open the details dialog. A null Row falls through the
		// check.
		DetailsCommand = ReactiveCommand.CreateFromTask(async () =>
		{
			// Failures from the dialog are logged through Error_UI and not rethrown, so the
			// command itself completes normally instead of faulting.
			try
			{
				if (Row?.Tag is not null)
				{
					await ContextMenuHelpers.ShowDetailsDialog(Row.Tag, "Order Details",
						new DialogSize(600, 800));
				}
			}
			catch (Exception ex)
			{
				await GlobalServices.Logger.Error_UI(ex);
			}
		});

		// Runs the single action named by this row's ActionText, against this row only. A null
		// ActionText, or any value other than the three cases below, matches nothing and the
		// command does nothing.
		ActionCommand = ReactiveCommand.CreateFromTask(async () =>
		{
			try
			{
				// Both services are required; if SetServices has not been called the command
				// returns silently without logging.
				if (_gridViewModel is null || _ordersDTOSource is null)
				{
					return;
				}

				switch (ActionText)
				{
					case OrderActionText.Cancel:
						// Row is wrapped in a one-element collection so the same batch cancel call
						// used by the menu serves a single row, tagged with the Orders creation
						// source.
						await _ordersDTOSource.CancelOrders([Row], MITEVEX.WebService.Models.OrderCreationSource.Orders);
						break;
					case OrderActionText.Clear:
						// Clear and Remove are synchronous calls on the order source; they differ
						// only in which mark-as-cleared method runs.
						_ordersDTOSource.MarkAsClearedFromOrders(Row);
						break;
					case OrderActionText.Remove:
						_ordersDTOSource.MarkAsClearedFromCompletedOrders(Row);
						break;
				}
			}
			catch (Exception ex)
			{
				await GlobalServices.Logger.Error_UI(ex);
			}
		});
	}

	#endregion

	#region Public Methods

	/// <summary>
	/// Injects the services that the commands and the menu need; call it before either is used.
	/// Calling it again replaces both references for all later command runs.
	/// </summary>
	public void SetServices(OrdersGridViewModel gridViewModel, OrdersDTOSource ordersDTOSource)
	{
		_gridViewModel = gridViewModel;
		_ordersDTOSource = ordersDTOSource;
	}

	/// <summary>
	/// Builds the context menu from the grid's current selection rather than from this row alone.
	/// Items are added in a fixed order: shared action, trade-instrument items, favourite toggle,
	/// then a separator with details and conversions. Any exception while building is logged and an
	/// empty collection is returned.
	/// </summary>
	public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
	{
		try
		{
			var result = Enumerable.Empty<IMenuItemViewModel>();

			// Snapshot of the selection as a list. Every command created below captures this list,
			// so it acts on the rows that were selected when the menu was built, not on the
			// selection at click time.
			var selection = _gridViewModel.DataGrid.SelectedRows.ToList();

			// No selection gives an empty menu, with no favourite toggle either.
			if (selection.Count == 0)
			{
				return result;
			}

			// Adds at most one action item, and only when every selected row has the same
			// ActionText value.
			result = MenuItemViewModelAction(result, selection);

			// Trade-instrument items appear only for exactly one non-group row, and they are built
			// from this view model's SymbolDisplay.
			if (selection.Count == 1 && !selection.Single().IsGroup)
			{
				result = result.Concat(ContextMenuHelpers.GetTradeInstrumentMenuItems(_gridViewModel,
					_gridViewModel.InstrumentLinkMenuProvider, SymbolDisplay));
			}

			// Favourite state is checked over the descendant rows of each selected row, keyed by
			// InstrumentHashCode. Example: one group whose three descendants include two
			// favourites gives false, so the item reads Add and the command adds all three.
			// Because All returns true on an empty sequence, a selected row with no descendant
			// rows does not prevent a true result.
			var allAreFavourites = selection
				.Select(x => _gridViewModel.DataGrid.Grid.GetDescendantRows(x.EffectiveKey))
				.All(x => x.All(y => FavouriteInstrumentsService.IsFavourite(y.InstrumentHashCode)));

			// allAreFavourites is captured when the menu is built, so the direction of the toggle
			// is fixed until the menu is built again.
			var favouriteCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				try
				{
					if (_ordersDTOSource is null)
					{
						return;
					}

					// At click time, resolves the captured selection into orders through the
					// grid's descendant-row lookup; the second element of the returned tuple is
					// discarded.
					var (selectedOrders, _) = await SWDataGridHelpers.GetChildItemsForAction(selection,
						_gridViewModel.DataGrid.Grid.GetDescendantRows);
					// A true flag removes every resolved order from the favourites and a false
					// flag adds them all, with no per-order check.
					if (allAreFavourites)
					{
						await _gridViewModel.RemoveFavourites(selectedOrders);
					}
					else
					{
						await _gridViewModel.AddFavourites(selectedOrders);
					}
				}
				catch (Exception ex)
				{
					await GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
				}
			});
			// The header and icon read the same flag the command uses, so the label always matches
			// the action taken: outline icon for removal, filled icon for adding.
			result = result.Append(new MenuItemViewModel()
			{
				Header = allAreFavourites ? "Remove Favorite(s)" : "Add Favorite(s)",
				IconResourceName = allAreFavourites ? "iconFavoritesOutline" : "iconFavoritesFilled",
				Command = favouriteCommand,
			});

			// Details and conversions (Only if a single item is selected)
			if (selection.Count == 1 && !selection.Single().IsGroup)
			{
				// The separator is added only in the single-row case, so a menu for several rows
				// ends with the favourite item.
				result = result.Append(MenuItemViewModel.Separator);
				// DetailsCommand is this view model's own command and opens the dialog for this
				// instance's Row. The conversion command instead uses the Row of the single
				// selected presentation, together with the grid's DataGrid.
				result = result.Concat(ContextMenuHelpers.GetDetailsAndCurrencyConversionMenuItems(DetailsCommand,
					ReactiveCommand.CreateFromTask(async () =>
					{
						// Unlike the other commands, this lambda has no try block of its own, and
						// it uses the selection list captured when the menu was built.
						await ContextMenuHelpers.ShowConversionsDialog(selection.Single().Row,
							_gridViewModel.DataGrid);
					})));
			}

			// The result is a chain of Append and Concat calls. The item objects already exist at
			// this point, but the chain itself is walked only when the caller enumerates it.
			return result;
		}
		catch (Exception ex)
		{
			// Logs the failure with this method's name and returns an empty collection, so the
			// menu shows no entries.
			GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
			return [];
		}
	}

	/// <summary>
	/// Returns result with one action item appended when the selection has a single distinct
	/// ActionText value, and otherwise returns result unchanged. Example: two Cancel rows give one
	/// value and a Cancel Selected item; a Cancel row plus a Clear row give two values and no item.
	/// A single null value, or a value outside the three cases, also adds nothing.
	/// </summary>
	private IEnumerable<IMenuItemViewModel> MenuItemViewModelAction(IEnumerable<IMenuItemViewModel> result,
		List<RowPresentation<SWOrderDTO, int>> selection)
	{
		// Reads ActionText through the grid column on each selected RowPresentation, not through
		// row view model properties, so the value comes from each selected row's own data.
		var actionTexts = selection.Select(x => x.GetValue(SWOrderGridMetadata.Columns.ActionText)).Distinct()
			.ToList();

		if (actionTexts.Count == 1)
		{
			switch (actionTexts.Single())
			{
				// Each case builds its own command. All three resolve the captured selection to
				// orders at click time before calling the order source, and all log failures under
				// this method's name.
				case OrderActionText.Cancel:
					result = result.Append(new MenuItemViewModel()
					{
						Header = "Cancel Selected",
						IconResourceName = "iconDeleteBin",
						Command = ReactiveCommand.CreateFromTask(async () =>
						{
							try
							{
								if (_ordersDTOSource is null)
								{
									return;
								}

								var (selectedOrders, _) = await SWDataGridHelpers.GetChildItemsForAction(
									selection, _gridViewModel.DataGrid.Grid.GetDescendantRows);
								// Cancels every resolved order in one call, using the same Orders
								// creation source as ActionCommand.
								await _ordersDTOSource.CancelOrders(selectedOrders, MITEVEX.WebService.Models.OrderCreationSource.Orders);
							}
							catch (Exception ex)
							{
								await GlobalServices.Logger.Error_UI(ex, nameof(MenuItemViewModelAction));
							}
						}),
					});
					break;

				case OrderActionText.Clear:
					result = result.Append(new MenuItemViewModel()
					{
						Header = "Clear Selected",
						IconResourceName = "iconBroom",
						Command = ReactiveCommand.CreateFromTask(async () =>
						{
							try
							{
								if (_ordersDTOSource is null)
								{
									return;
								}

								var (selectedOrders, _) = await SWDataGridHelpers.GetChildItemsForAction(
									selection, _gridViewModel.DataGrid.Grid.GetDescendantRows);
								// Same flow as the Cancel case, but it calls
								// MarkAsClearedFromOrders synchronously with the resolved orders.
								_ordersDTOSource.MarkAsClearedFromOrders(selectedOrders);
							}
							catch (Exception ex)
							{
								await GlobalServices.Logger.Error_UI(ex, nameof(MenuItemViewModelAction));
							}
						}),
					});
					break;

				case OrderActionText.Remove:
					result = result.Append(new MenuItemViewModel()
					{
						Header = "Remove Selected",
						IconResourceName = "iconBroom",
						Command = ReactiveCommand.CreateFromTask(async () =>
						{
							try
							{
								if (_ordersDTOSource is null)
								{
									return;
								}

								var (selectedOrders, _) = await SWDataGridHelpers.GetChildItemsForAction(
									selection, _gridViewModel.DataGrid.Grid.GetDescendantRows);
								// Mirrors the Clear case but calls
								// MarkAsClearedFromCompletedOrders; both items share the broom
								// icon and differ only in header and method.
								_ordersDTOSource.MarkAsClearedFromCompletedOrders(selectedOrders);
							}
							catch (Exception ex)
							{
								await GlobalServices.Logger.Error_UI(ex, nameof(MenuItemViewModelAction));
							}
						}),
					});
					break;
			}
		}

		return result;
	}

	#endregion

	#region Metadata binding

	/// <summary>
	/// Column descriptors are read once per type from SWOrderGridMetadata.Columns, and
	/// ApplyPresentationCore reads each row's value through them. Each field pairs with the
	/// property of the same name below, so a new column needs a field, a property, an Observe
	/// method and an assignment in ApplyPresentationCore.
	/// </summary>
	private static readonly DisplayColumn<SWOrderDTO, int, int> __UniqueIdColumn =
		SWOrderGridMetadata.Columns.UniqueId;

	private static readonly DisplayColumn<SWOrderDTO, int, ExchangeName?> __ExchangeColumn =
		SWOrderGridMetadata.Columns.Exchange;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __AccountNameColumn =
		SWOrderGridMetadata.Columns.AccountName;

	private static readonly DisplayColumn<SWOrderDTO, int, ExchangeSite?> __SiteColumn =
		SWOrderGridMetadata.Columns.Site;

	private static readonly DisplayColumn<SWOrderDTO, int, SymbolValue> __SymbolSWColumn =
		SWOrderGridMetadata.Columns.SymbolSW;

	private static readonly DisplayColumn<SWOrderDTO, int, SymbolValue> __SymbolExchangeColumn =
		SWOrderGridMetadata.Columns.SymbolExchange;

	private static readonly DisplayColumn<SWOrderDTO, int, SymbolDisplayValue> __SymbolDisplayColumn =
		SWOrderGridMetadata.Columns.SymbolDisplay;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __IdColumn =
		SWOrderGridMetadata.Columns.Id;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.InstrumentKind?> __TypeColumn =
		SWOrderGridMetadata.Columns.Type;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.BuySell?> __BuySellColumn =
		SWOrderGridMetadata.Columns.BuySell;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.OrderSide?> __OrderSideColumn =
		SWOrderGridMetadata.Columns.OrderSide;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.PositionSide?> __PositionSideColumn =
		SWOrderGridMetadata.Columns.PositionSide;

	private static readonly DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?> __QuantityExchangeColumn =
		SWOrderGridMetadata.Columns.QuantityExchange;

	private static readonly DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?> __PriceColumn =
		SWOrderGridMetadata.Columns.Price;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __AveragePriceColumn =
		SWOrderGridMetadata.Columns.AveragePrice;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __FilledQuantityQuoteColumn =
		SWOrderGridMetadata.Columns.FilledQuantityQuote;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __FilledQuantityColumn =
		SWOrderGridMetadata.Columns.FilledQuantity;

	private static readonly DisplayColumn<SWOrderDTO, int, ExchangeInstrumentKind?>
		__ExchangeInstrumentKindColumn = SWOrderGridMetadata.Columns.ExchangeInstrumentKind;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.OrderType?> __OrderTypeColumn =
		SWOrderGridMetadata.Columns.OrderType;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.OrderState?> __OrderStateColumn =
		SWOrderGridMetadata.Columns.OrderState;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.TimeInForce?> __TimeInForceColumn =
		SWOrderGridMetadata.Columns.TimeInForce;

	private static readonly DisplayColumn<SWOrderDTO, int, bool?> __PostOnlyColumn =
		SWOrderGridMetadata.Columns.PostOnly;

	private static readonly DisplayColumn<SWOrderDTO, int, bool?> __ReduceOnlyColumn =
		SWOrderGridMetadata.Columns.ReduceOnly;

	private static readonly DisplayColumn<SWOrderDTO, int, bool?> __ExecutionAlgoOrderColumn =
		SWOrderGridMetadata.Columns.ExecutionAlgoOrder;

	private static readonly DisplayColumn<SWOrderDTO, int, bool?> __BotOrderColumn =
		SWOrderGridMetadata.Columns.BotOrder;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __TriggerPriceColumn =
		SWOrderGridMetadata.Columns.TriggerPrice;

	private static readonly DisplayColumn<SWOrderDTO, int, EngineModels.TriggerReferencePrice?>
		__TriggerReferencePriceColumn = SWOrderGridMetadata.Columns.TriggerReferencePrice;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __TriggerOffsetPriceColumn =
		SWOrderGridMetadata.Columns.TriggerOffsetPrice;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __FeesQuoteCurrencyColumn =
		SWOrderGridMetadata.Columns.FeesQuoteCurrency;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __FeesBaseCurrencyColumn =
		SWOrderGridMetadata.Columns.FeesBaseCurrency;

	private static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> __FeesUserCurrencyColumn =
		SWOrderGridMetadata.Columns.FeesUserCurrency;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __QuantityExchangeUnitColumn =
		SWOrderGridMetadata.Columns.QuantityExchangeUnit;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __QuoteCurrencyColumn =
		SWOrderGridMetadata.Columns.QuoteCurrency;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __BaseCurrencyColumn =
		SWOrderGridMetadata.Columns.BaseCurrency;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __ClientOrderIdColumn =
		SWOrderGridMetadata.Columns.ClientOrderId;

	/// <summary>
	/// This column drives both ActionCommand, through the ActionText property, and the shared menu
	/// action, which reads the column directly from each selected presentation.
	/// </summary>
	private static readonly DisplayColumn<SWOrderDTO, int, OrderActionText?> __ActionTextColumn =
		SWOrderGridMetadata.Columns.ActionText;

	private static readonly DisplayColumn<SWOrderDTO, int, decimal?> __FilledPercentageColumn =
		SWOrderGridMetadata.Columns.FilledPercentage;

	private static readonly DisplayColumn<SWOrderDTO, int, DateTime?> __CreationTimeColumn =
		SWOrderGridMetadata.Columns.CreationTime;

	private static readonly DisplayColumn<SWOrderDTO, int, DateTime?> __LastUpdateTimeUtcColumn =
		SWOrderGridMetadata.Columns.LastUpdateTimeUtc;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __ApiKeyUniqueIdColumn =
		SWOrderGridMetadata.Columns.ApiKeyUniqueId;

	private static readonly DisplayColumn<SWOrderDTO, int, string> __OrderCreationSourceColumn =
		SWOrderGridMetadata.Columns.OrderCreationSource;

	/// <summary>
	/// Opens the details dialog for this row's Tag. BuildMenuItems also reuses it as the Details
	/// item in single-row menus.
	/// </summary>
	public ICommand DetailsCommand { get; }

	/// <summary>
	/// Performs the action named by this row's ActionText on this row alone.
	/// </summary>
	public ICommand ActionCommand { get; }

	/// <summary>
	/// Every column property has a private setter and is assigned only in ApplyPresentationCore.
	/// </summary>
	public int UniqueId { get; private set; }

	public ExchangeName? Exchange { get; private set; }

	public string AccountName { get; private set; }

	public ExchangeSite? Site { get; private set; }

	public SymbolValue SymbolSW { get; private set; }

	public SymbolValue SymbolExchange { get; private set; }

	public SymbolDisplayValue SymbolDisplay { get; private set; }

	/// <summary>
	/// Id is the string Id column and is separate from the integer UniqueId above.
	/// </summary>
	public string Id { get; private set; }

	public EngineModels.InstrumentKind? Type { get; private set; }

	public EngineModels.BuySell? BuySell { get; private set; }

	public EngineModels.OrderSide? OrderSide { get; private set; }

	public EngineModels.PositionSide? PositionSide { get; private set; }

	public EditableCurrencyValue? QuantityExchange { get; private set; }

	public EditableCurrencyValue? Price { get; private set; }

	public CurrencyValue AveragePrice { get; private set; }

	public CurrencyValue FilledQuantityQuote { get; private set; }

	public CurrencyValue FilledQuantity { get; private set; }

	public ExchangeInstrumentKind? ExchangeInstrumentKind { get; private set; }

	public EngineModels.OrderType? OrderType { get; private set; }

	public EngineModels.OrderState? OrderState { get; private set; }

	public EngineModels.TimeInForce? TimeInForce { get; private set; }

	public bool? PostOnly { get; private set; }

	public bool? ReduceOnly { get; private set; }

	public bool? ExecutionAlgoOrder { get; private set; }

	public bool? BotOrder { get; private set; }

	public CurrencyValue TriggerPrice { get; private set; }

	public EngineModels.TriggerReferencePrice? TriggerReferencePrice { get; private set; }

	public CurrencyValue TriggerOffsetPrice { get; private set; }

	public CurrencyValue FeesQuoteCurrency { get; private set; }

	public CurrencyValue FeesBaseCurrency { get; private set; }

	public CurrencyValue FeesUserCurrency { get; private set; }

	public string QuantityExchangeUnit { get; private set; }

	public string QuoteCurrency { get; private set; }

	public string BaseCurrency { get; private set; }

	public string ClientOrderId { get; private set; }

	/// <summary>
	/// Nullable; a null value makes ActionCommand do nothing and adds no shared menu action.
	/// </summary>
	public OrderActionText? ActionText { get; private set; }

	public decimal? FilledPercentage { get; private set; }

	public DateTime? CreationTime { get; private set; }

	public DateTime? LastUpdateTimeUtc { get; private set; }

	public string ApiKeyUniqueId { get; private set; }

	public string OrderCreationSource { get; private set; }

	/// <summary>
	/// Each Observe method builds a PropertyObservable from the property name as a string and a
	/// static getter that casts the source back to this type. The string must match the property
	/// name exactly, so renaming a property means updating its string as well.
	/// </summary>
	public IObservable<int> ObserveUniqueId()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<int>(this, "UniqueId",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).UniqueId, true);
	}

	public IObservable<global::MITEVEX.WebService.Models.ExchangeName?> ObserveExchange()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.WebService.Models.ExchangeName?>(
			this, "Exchange",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).Exchange, true);
	}

	public IObservable<string> ObserveAccountName()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "AccountName",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).AccountName, true);
	}

	public IObservable<global::MITEVEX.WebService.Models.ExchangeSite?> ObserveSite()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.WebService.Models.ExchangeSite?>(
			this, "Site", static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).Site,
			true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> ObserveSymbolSW()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue>(
			this, "SymbolSW",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).SymbolSW, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue> ObserveSymbolExchange()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue>(this, "SymbolExchange",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).SymbolExchange,
			true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue> ObserveSymbolDisplay()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolDisplayValue>(
			this, "SymbolDisplay",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).SymbolDisplay,
			true);
	}

	/// <summary>
	/// Observes the string Id, not UniqueId; the two come from different columns.
	/// </summary>
	public IObservable<string> ObserveId()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "Id",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).Id, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.InstrumentKind?> ObserveType()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.InstrumentKind?>(
			this, "Type",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).Type, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.BuySell?> ObserveBuySell()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.BuySell?>(
			this, "BuySell",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).BuySell, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.OrderSide?> ObserveOrderSide()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.OrderSide?>(
			this, "OrderSide",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).OrderSide, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.PositionSide?> ObservePositionSide()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.PositionSide?>(
			this, "PositionSide",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).PositionSide,
			true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.EditableCurrencyValue?>
		ObserveQuantityExchange()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.EditableCurrencyValue?>(
			this, "QuantityExchange",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).QuantityExchange, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.EditableCurrencyValue?> ObservePrice()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.EditableCurrencyValue?>(
			this, "Price",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).Price, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveAveragePrice()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "AveragePrice",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).AveragePrice,
			true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveFilledQuantityQuote()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "FilledQuantityQuote",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).FilledQuantityQuote, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveFilledQuantity()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "FilledQuantity",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).FilledQuantity,
			true);
	}

	public IObservable<global::MITEVEX.WebService.Models.ExchangeInstrumentKind?> ObserveExchangeInstrumentKind()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.WebService.Models.ExchangeInstrumentKind?>(
			this, "ExchangeInstrumentKind",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).ExchangeInstrumentKind, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.OrderType?> ObserveOrderType()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.OrderType?>(
			this, "OrderType",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).OrderType, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.OrderState?> ObserveOrderState()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.OrderState?>(
			this, "OrderState",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).OrderState, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.TimeInForce?> ObserveTimeInForce()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.TimeInForce?>(
			this, "TimeInForce",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).TimeInForce, true);
	}

	public IObservable<bool?> ObservePostOnly()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<bool?>(this, "PostOnly",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).PostOnly, true);
	}

	public IObservable<bool?> ObserveReduceOnly()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<bool?>(this, "ReduceOnly",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).ReduceOnly, true);
	}

	public IObservable<bool?> ObserveExecutionAlgoOrder()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<bool?>(this, "ExecutionAlgoOrder",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).ExecutionAlgoOrder,
			true);
	}

	public IObservable<bool?> ObserveBotOrder()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<bool?>(this, "BotOrder",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).BotOrder, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveTriggerPrice()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "TriggerPrice",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).TriggerPrice, true);
	}

	public IObservable<global::MITEVEX.Models.EngineModels.TriggerReferencePrice?> ObserveTriggerReferencePrice()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.Models.EngineModels.TriggerReferencePrice?>(
			this, "TriggerReferencePrice",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source)
				.TriggerReferencePrice, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveTriggerOffsetPrice()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "TriggerOffsetPrice",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).TriggerOffsetPrice, true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveFeesQuoteCurrency()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "FeesQuoteCurrency",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).FeesQuoteCurrency,
			true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveFeesBaseCurrency()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "FeesBaseCurrency",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).FeesBaseCurrency,
			true);
	}

	public IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveFeesUserCurrency()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<
			global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(
			this, "FeesUserCurrency",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).FeesUserCurrency,
			true);
	}

	public IObservable<string> ObserveQuantityExchangeUnit()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "QuantityExchangeUnit",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).QuantityExchangeUnit, true);
	}

	public IObservable<string> ObserveQuoteCurrency()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "QuoteCurrency",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).QuoteCurrency,
			true);
	}

	public IObservable<string> ObserveBaseCurrency()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "BaseCurrency",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).BaseCurrency,
			true);
	}

	public IObservable<string> ObserveClientOrderId()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "ClientOrderId",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).ClientOrderId,
			true);
	}

	/// <summary>
	/// Observes ActionText, the value that decides which action ActionCommand runs.
	/// </summary>
	public IObservable<OrderActionText?> ObserveActionText()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<OrderActionText?>(
			this, "ActionText",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).ActionText, true);
	}

	public IObservable<decimal?> ObserveFilledPercentage()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, "FilledPercentage",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).FilledPercentage, true);
	}

	public IObservable<DateTime?> ObserveCreationTime()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<DateTime?>(this, "CreationTime",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).CreationTime,
			true);
	}

	public IObservable<DateTime?> ObserveLastUpdateTimeUtc()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<DateTime?>(this, "LastUpdateTimeUtc",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).LastUpdateTimeUtc,
			true);
	}

	public IObservable<string> ObserveApiKeyUniqueId()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "ApiKeyUniqueId",
			static (source) => ((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).ApiKeyUniqueId,
			true);
	}

	public IObservable<string> ObserveOrderCreationSource()
	{
		return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "OrderCreationSource",
			static (source) =>
				((global::MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel)source).OrderCreationSource, true);
	}

	/// <summary>
	/// Calls the base first with both arguments, then overwrites every property from this
	/// projection; replacedInstance is used only by the base. Because every property is reassigned
	/// on each call, no value from an earlier projection remains.
	/// </summary>
	protected override void ApplyPresentationCore(RowPresentation<SWOrderDTO, int> projection, bool replacedInstance)
	{
		base.ApplyPresentationCore(projection, replacedInstance);
		// Each assignment reads the projected value through the matching cached column field, so
		// the field and the property must have the same value type.
		UniqueId = projection.GetProjectedValue(__UniqueIdColumn);
		Exchange = projection.GetProjectedValue(__ExchangeColumn);
		AccountName = projection.GetProjectedValue(__AccountNameColumn);
		Site = projection.GetProjectedValue(__SiteColumn);
		SymbolSW = projection.GetProjectedValue(__SymbolSWColumn);
		SymbolExchange = projection.GetProjectedValue(__SymbolExchangeColumn);
		SymbolDisplay = projection.GetProjectedValue(__SymbolDisplayColumn);
		Id = projection.GetProjectedValue(__IdColumn);
		Type = projection.GetProjectedValue(__TypeColumn);
		BuySell = projection.GetProjectedValue(__BuySellColumn);
		OrderSide = projection.GetProjectedValue(__OrderSideColumn);
		PositionSide = projection.GetProjectedValue(__PositionSideColumn);
		QuantityExchange = projection.GetProjectedValue(__QuantityExchangeColumn);
		Price = projection.GetProjectedValue(__PriceColumn);
		AveragePrice = projection.GetProjectedValue(__AveragePriceColumn);
		FilledQuantityQuote = projection.GetProjectedValue(__FilledQuantityQuoteColumn);
		FilledQuantity = projection.GetProjectedValue(__FilledQuantityColumn);
		ExchangeInstrumentKind = projection.GetProjectedValue(__ExchangeInstrumentKindColumn);
		OrderType = projection.GetProjectedValue(__OrderTypeColumn);
		OrderState = projection.GetProjectedValue(__OrderStateColumn);
		TimeInForce = projection.GetProjectedValue(__TimeInForceColumn);
		PostOnly = projection.GetProjectedValue(__PostOnlyColumn);
		ReduceOnly = projection.GetProjectedValue(__ReduceOnlyColumn);
		ExecutionAlgoOrder = projection.GetProjectedValue(__ExecutionAlgoOrderColumn);
		BotOrder = projection.GetProjectedValue(__BotOrderColumn);
		TriggerPrice = projection.GetProjectedValue(__TriggerPriceColumn);
		TriggerReferencePrice = projection.GetProjectedValue(__TriggerReferencePriceColumn);
		TriggerOffsetPrice = projection.GetProjectedValue(__TriggerOffsetPriceColumn);
		FeesQuoteCurrency = projection.GetProjectedValue(__FeesQuoteCurrencyColumn);
		FeesBaseCurrency = projection.GetProjectedValue(__FeesBaseCurrencyColumn);
		FeesUserCurrency = projection.GetProjectedValue(__FeesUserCurrencyColumn);
		QuantityExchangeUnit = projection.GetProjectedValue(__QuantityExchangeUnitColumn);
		QuoteCurrency = projection.GetProjectedValue(__QuoteCurrencyColumn);
		BaseCurrency = projection.GetProjectedValue(__BaseCurrencyColumn);
		ClientOrderId = projection.GetProjectedValue(__ClientOrderIdColumn);
		// ActionText is refreshed here, so ActionCommand always acts on the value from the latest
		// projection.
		ActionText = projection.GetProjectedValue(__ActionTextColumn);
		FilledPercentage = projection.GetProjectedValue(__FilledPercentageColumn);
		CreationTime = projection.GetProjectedValue(__CreationTimeColumn);
		LastUpdateTimeUtc = projection.GetProjectedValue(__LastUpdateTimeUtcColumn);
		ApiKeyUniqueId = projection.GetProjectedValue(__ApiKeyUniqueIdColumn);
		// This string column is separate from the WebService OrderCreationSource.Orders value that
		// is passed to CancelOrders.
		OrderCreationSource = projection.GetProjectedValue(__OrderCreationSourceColumn);
	}

	#endregion
}
