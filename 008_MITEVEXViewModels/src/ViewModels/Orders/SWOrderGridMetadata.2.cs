using System.Diagnostics.CodeAnalysis;
using System.Reactive.Concurrency;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using DynamicData;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.TradingView.Contracts;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.ViewModels.Orders;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.Orders;

/// <summary>
/// Helper extension to create a MITEVEX order collection when displaying MITEVEX orders from API.
/// </summary>
public partial class SWOrderGridMetadata
{
    /// <summary>
    /// Folds several cells into one aggregate value, or null when they disagree. A result needs
    /// every element to be non-null, to have a non-blank currency code, to match the first code
    /// ignoring case, and to match the first amount exactly. For example, "USD" 10 with "usd" 10
    /// gives "USD" 10, using the first element's code. "USD" 10 with "USD" 10.5, or with a null,
    /// gives null, and so does a null or empty input. The sequence is read by Any, First and the
    /// loop, so a lazily built sequence is evaluated each time.
    /// </summary>
    public static EditableCurrencyValue? AggregatePrice(IEnumerable<EditableCurrencyValue?>? values)
    {
        try
        {
            if (values is null || !values.Any())
            {
                return null;
            }

            EditableCurrencyValue? firstElementCurrencyValue = values.First();
            if (firstElementCurrencyValue is null)
            {
                return null;
            }

            string code = firstElementCurrencyValue.Value.CurrencyCode;
            decimal amount = firstElementCurrencyValue.Value.Amount;

            foreach (EditableCurrencyValue? value in values)
            {
                if (value is null)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(value.Value.CurrencyCode))
                {
                    return null;
                }

                if (!string.Equals(code, value.Value.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (amount != value.Value.Amount)
                {
                    return null;
                }
            }

            return EditableCurrencyValue.CreateIfNotNullOrZero(code, amount);
        }
        catch (Exception ex)
        {
            // An exception produces null rather than propagating, and the message is logged once.
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(AggregatePrice));
            return null;
        }
    }

    /// <summary>
    /// This decides whether the Price and QuantityExchange cells can be edited. An execution-algo
    /// order is never editable, and a null ExecutionAlgoOrder counts as not algo. Otherwise the
    /// order must allow amendment and be in one of the four states listed.
    /// </summary>
    private static bool OrderIsInEditableState(SWOrderDTO order)
    {
        if (order.ExecutionAlgoOrder is not null)
        {
            if (order.ExecutionAlgoOrder == true)
            {
                return false;
            }
        }

        if (order.CanAmendOrder)
        {
            if (order.OrderState is OrderState.Open or OrderState.PartiallyFilledClosed or OrderState.PartiallyFilledOpen or OrderState.Triggered)
            {
                return true;
            }
        }

        return false;
    }

    private static Func<decimal?, Task> GetEditQuantityTask(SWOrderDTO dto)
    {
        return async editAmount =>
        {
            if (editAmount is null)
            {
                return;
            }

            // The user types a size, and its sign is always taken from the current order: for an
            // existing QuantityExchange of -5, an entry of 3 or -3 becomes -3. An entry of -5 or 5
            // equals the current value, so nothing is sent. A null current quantity counts as
            // non-negative, so the entry becomes positive.
            decimal editAmountMatchingOrderDirection = dto.QuantityExchange < 0 ? -Math.Abs(editAmount.Value) : Math.Abs(editAmount.Value);
            if (editAmountMatchingOrderDirection == dto.QuantityExchange)
            {
                return;
            }

            // The exchange is looked up before any confirmation dialog, so the user is never asked
            // to confirm an amendment that cannot be sent. On failure the user gets an error
            // notification and no exception is raised.
            if (!DesktopServices.Subway.TryGetSWExchange(dto.ApiKeyUniqueId, out ISWExchange? swExchange))
            {
                DesktopServices.NotificationService.PushManualNotification(Models.Logging.LoggerLevel.Error,
                    dto.ExchangeName, "Amend Order Failed", "Could not amend order as SWExchange could not be found.", DateTime.Now);

                return;
            }

            // The settings clone is read on every edit, so changing ConfirmOrderAmendment takes
            // effect on the next edit without rebuilding the columns. The dialog's opt-out text
            // and the "ConfirmOrderAmendment" key tie this dialog to that setting.
            if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderAmendment)
            {
                // The dialog is only shown when the order has a price. With a null price the
                // amendment goes straight to the exchange even when confirmation is switched on.
                if (dto.Price is not null)
                {
                    AmendOrderConfirmationViewModel viewModel = new AmendOrderConfirmationViewModel(
                        dto,
                        dto.Price.Value,
                        editAmountMatchingOrderDirection);

                    DialogResult result = await DesktopServices.WindowDialogService.ShowOptionalConfirmationDialog(
                        dialogIdentifier: null,
                        dialogContentViewModel: viewModel,
                        "ConfirmOrderAmendment",
                        "Don't show on order amendment again.");

                    // Anything other than the primary answer, including closing the dialog,
                    // cancels the amendment.
                    if (result != DialogResult.Primary)
                    {
                        return;
                    }
                }
            }

            // Only the quantity is set here. The price is left out of this request, and the
            // confirmation view model above gets the current price for display only.
            SWAmendOrder swAmendOrder = new SWAmendOrder
            {
                OrderId = dto.Id,
                Quantity = editAmountMatchingOrderDirection,
                SourceGuid = dto.SourceGuid,
            };

            await swExchange.AmendOrder(swAmendOrder);
        };
    }

    private static Func<decimal?, Task> GetEditPriceTask(SWOrderDTO dto)
    {
        return async editPrice =>
        {
            // A null entry or a price equal to the current one sends nothing. Unlike the quantity,
            // the price keeps whatever sign the user typed.
            if (editPrice is null || editPrice == dto.Price)
            {
                return;
            }

            if (!DesktopServices.Subway.TryGetSWExchange(dto.ApiKeyUniqueId, out ISWExchange? swExchange))
            {
                DesktopServices.NotificationService.PushManualNotification(Models.Logging.LoggerLevel.Error,
                    dto.ExchangeName, "Amend Order Failed", "Could not amend order as SWExchange could not be found.", DateTime.Now);

                return;
            }

            if (DesktopServices.UISettingsService.GetUISettingsClone().ConfirmOrderAmendment)
            {
                if (dto.Price is not null)
                {
                    // The quantity argument is null because this dialog shows a price change. The
                    // new price goes in the last argument.
                    AmendOrderConfirmationViewModel viewModel = new AmendOrderConfirmationViewModel(dto, dto.Price.Value, null, editPrice);
                    DialogResult result = await DesktopServices.WindowDialogService.ShowOptionalConfirmationDialog(
                        dialogIdentifier: null,
                        dialogContentViewModel: viewModel,
                        "ConfirmOrderAmendment",
                        "Don't show on order amendment again.");

                    if (result != DialogResult.Primary)
                    {
                        return;
                    }
                }
            }

            // Only the price is set here. The quantity is left out of this request.
            SWAmendOrder swAmendOrder = new SWAmendOrder
            {
                OrderId = dto.Id,
                Price = editPrice,
                SourceGuid = dto.SourceGuid,
            };

            await swExchange.AmendOrder(swAmendOrder);
        };
    }

    /// <summary>
    /// Backup increment size for numeric editors when the underlying symbol data does not specify an increment (9 decimal places).
    /// </summary>
    private static readonly decimal _backupIncrementSize = 0.000000001m;
    public static partial class Columns
    {
        public static DisplayColumn<SWOrderDTO, int> Key { get; } = DisplayColumn<SWOrderDTO, int, int>.CreateKey();

        public static readonly DisplayColumn<SWOrderDTO, int, int> UniqueId = DisplayColumn<SWOrderDTO, int, int>.Create(
                id: nameof(UniqueId),
                getter: static item => item.UniqueId,
                setter: null,
                isEditableSelector: null);

        /// <summary>
        /// The id is "ExchangeName", not the field name Exchange. Code that looks the column up by
        /// id must use this string.
        /// </summary>
        public static readonly DisplayColumn<SWOrderDTO, int, ExchangeName?> Exchange = DisplayColumn<SWOrderDTO, int, ExchangeName?>.Create(
                id: "ExchangeName",
                getter: static item => item.ExchangeName,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> AccountName = DisplayColumn<SWOrderDTO, int, string>.Create(
                id: "AccountName",
                getter: static item => item.AccountName,
                setter: null,
                isEditableSelector: null);

        /// <summary>
        /// The id is "ExchangeSite", not the field name Site.
        /// </summary>
        public static readonly DisplayColumn<SWOrderDTO, int, ExchangeSite?> Site = DisplayColumn<SWOrderDTO, int, ExchangeSite?>.Create(
            id: "ExchangeSite",
            getter: static dto => dto.ExchangeSite,
            setter: null);

        #region Symbol

        /// <summary>
        /// The id is "Symbol", not the field name SymbolSW.
        /// </summary>
        public static readonly DisplayColumn<SWOrderDTO, int, SymbolValue> SymbolSW = DisplayColumn<SWOrderDTO, int, SymbolValue>.Create(
                id: "Symbol",
                getter: static item => item.Symbol,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, SymbolValue> SymbolExchange = DisplayColumn<SWOrderDTO, int, SymbolValue>.Create(
                id: "SymbolExchange",
                getter: static item => item.SymbolExchange,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, SymbolDisplayValue> SymbolDisplay = DisplayColumn<SWOrderDTO, int, SymbolDisplayValue>.Create(
                id: "SymbolDisplay",
                getter: static item => item.SymbolDisplay,
                setter: null,
                isEditableSelector: null);
        #endregion Symbol

        /// <summary>
        /// The id is "OrderId", not the field name Id.
        /// </summary>
        public static readonly DisplayColumn<SWOrderDTO, int, string> Id = DisplayColumn<SWOrderDTO, int, string>.Create(
                id: "OrderId",
                getter: static item => item.Id,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, InstrumentKind?> Type = DisplayColumn<SWOrderDTO, int, InstrumentKind?>.Create(
                id: "Type",
                getter: static item => item.Type,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, BuySell?> BuySell = DisplayColumn<SWOrderDTO, int, BuySell?>.Create(
                id: "BuySell",
                getter: static item => item.BuySell,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, OrderSide?> OrderSide = DisplayColumn<SWOrderDTO, int, OrderSide?>.Create(
                id: "OrderSide",
                getter: static item => item.OrderSide,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, PositionSide?> PositionSide = DisplayColumn<SWOrderDTO, int, PositionSide?>.Create(
                id: "PositionSide",
                getter: static item => item.PositionSide,
                setter: null,
                isEditableSelector: null);

        /// <summary>
        /// Quantity is displayed in exchange convention (positive for buy, negative for sell).
        /// </summary>
        public static readonly DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?> QuantityExchange = DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?>.Create(
            id: nameof(QuantityExchange),
            getter: static item => item.QuantityExchangeEditableWrapper,
            setter: static (item, value) =>
            {
                // The current value is read before the apply, because the apply may overwrite it.
                // That way a failed apply restores what the row showed before the edit.
                decimal? previousValue = item.QuantityExchange;

                // Revert the change if the new value could not be applied.
                if (!item.ApplyQuantityExchange(value))
                {
                    item.UpdateProperty(nameof(item.QuantityExchange), previousValue);
                }
            },
            isEditableSelector: static item => OrderIsInEditableState(item));

        public static readonly DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?> Price = DisplayColumn<SWOrderDTO, int, EditableCurrencyValue?>.Create(
            id: nameof(Price),
            getter: static item => item.PriceEditableWrapper,
            setter: static (item, value) =>
            {
                // Captured before ApplyPrice for the same reason as the quantity: a failed apply
                // puts back the pre-edit price.
                decimal? previousValue = item.Price;

                // Revert the change if the new value could not be applied.
                if (!item.ApplyPrice(value))
                {
                    item.UpdateProperty(nameof(item.Price), previousValue);
                }
            },
            isEditableSelector: static item => OrderIsInEditableState(item));

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> AveragePrice = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(AveragePrice),
            getter: static item => item.AveragePriceReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> FilledQuantityQuote = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(FilledQuantityQuote),
            getter: static item => item.FilledQuantityQuoteReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> FilledQuantity = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(FilledQuantity),
            getter: static item => item.FilledQuantityReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, ExchangeInstrumentKind?> ExchangeInstrumentKind = DisplayColumn<SWOrderDTO, int, ExchangeInstrumentKind?>.Create(
            id: nameof(ExchangeInstrumentKind),
            getter: static item => item.ExchangeInstrumentKind,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, OrderType?> OrderType = DisplayColumn<SWOrderDTO, int, OrderType?>.Create(
            id: nameof(OrderType),
            getter: static item => item.OrderType,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, OrderState?> OrderState = DisplayColumn<SWOrderDTO, int, OrderState?>.Create(
            id: nameof(OrderState),
            getter: static item => item.OrderState,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, TimeInForce?> TimeInForce = DisplayColumn<SWOrderDTO, int, TimeInForce?>.Create(
            id: "TimeInForce",
            getter: static item => item.TimeInForce,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, bool?> PostOnly = DisplayColumn<SWOrderDTO, int, bool?>.Create(
            id: nameof(PostOnly),
            getter: static item => item.PostOnly,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, bool?> ReduceOnly = DisplayColumn<SWOrderDTO, int, bool?>.Create(
            id: nameof(ReduceOnly),
            getter: static item => item.ReduceOnly,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, bool?> ExecutionAlgoOrder = DisplayColumn<SWOrderDTO, int, bool?>.Create(
            id: nameof(ExecutionAlgoOrder),
            getter: static item => item.ExecutionAlgoOrder,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, bool?> BotOrder = DisplayColumn<SWOrderDTO, int, bool?>.Create(
            id: nameof(BotOrder),
            getter: static item => item.BotOrder,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> TriggerPrice = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(TriggerPrice),
            getter: static item => item.TriggerPriceReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, TriggerReferencePrice?> TriggerReferencePrice = DisplayColumn<SWOrderDTO, int, TriggerReferencePrice?>.Create(
            id: nameof(TriggerReferencePrice),
            getter: static item => item.TriggerReferencePrice,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> TriggerOffsetPrice = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(TriggerOffsetPrice),
            getter: static item => item.TriggerOffsetPriceReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> FeesQuoteCurrency = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(FeesQuoteCurrency),
            getter: static item => item.FeesQuoteCurrencyReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> FeesBaseCurrency = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(FeesBaseCurrency),
            getter: static item => item.FeesBaseCurrencyReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, CurrencyValue> FeesUserCurrency = DisplayColumn<SWOrderDTO, int, CurrencyValue>.Create(
            id: nameof(FeesUserCurrency),
            getter: static item => item.FeesUserCurrencyReadonlyWrapper,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> QuantityExchangeUnit = DisplayColumn<SWOrderDTO, int, string>.Create(
            id: nameof(QuantityExchangeUnit),
            getter: static item => item.QuantityExchangeUnit,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> QuoteCurrency = DisplayColumn<SWOrderDTO, int, string>.Create(
            id: nameof(QuoteCurrency),
            getter: static item => item.QuoteCurrency,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> BaseCurrency = DisplayColumn<SWOrderDTO, int, string>.Create(
            id: nameof(BaseCurrency),
            getter: static item => item.BaseCurrency,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> ClientOrderId = DisplayColumn<SWOrderDTO, int, string>.Create(
            id: nameof(ClientOrderId),
            getter: static item => item.ClientOrderId,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, OrderActionText?> ActionText = DisplayColumn<SWOrderDTO, int, OrderActionText?>.Create(
            id: nameof(ActionText),
            getter: static item => item.ActionText,
                setter: null,
                isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, decimal?> FilledPercentage = DisplayColumn<SWOrderDTO, int, decimal?>.Create(
            id: nameof(FilledPercentage),
            getter: static item => item.FilledPercentage,
            setter: null,
            isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, DateTime?> CreationTime = DisplayColumn<SWOrderDTO, int, DateTime?>.Create(
            id: nameof(CreationTime),
            getter: static item => item.CreationTime,
            setter: null,
            isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, DateTime?> LastUpdateTimeUtc = DisplayColumn<SWOrderDTO, int, DateTime?>.Create(
            id: nameof(LastUpdateTimeUtc),
            getter: static item => item.LastUpdateTimeUtc,
            setter: null,
            isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> ApiKeyUniqueId = DisplayColumn<SWOrderDTO, int, string>.Create(
            id: nameof(ApiKeyUniqueId),
            getter: static item => item.ApiKeyUniqueId,
            setter: null,
            isEditableSelector: null);

        public static readonly DisplayColumn<SWOrderDTO, int, string> OrderCreationSource = DisplayColumn<SWOrderDTO, int, string>.Create(
            id: nameof(OrderCreationSource),
            getter: static item => item.OrderCreationSource,
            setter: null,
            isEditableSelector: null);

        /// <summary>
        /// This is the full column set handed to the grid and used as DefaultAllColumns. Its order
        /// is the default column order, with Key first. Sortable refers to this same list, so an
        /// entry added here also becomes sortable.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWOrderDTO, int>> All =
        [
            Key,
            UniqueId,
            ExchangeInstrumentKind,
            OrderState,
            AccountName,
            OrderCreationSource,
            OrderType,
            ReduceOnly,
            PostOnly,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            ActionText,
            Id,
            Type,
            OrderSide,
            PositionSide,
            BuySell,
            QuantityExchangeUnit,
            QuantityExchange,
            Price,
            AveragePrice,
            FilledPercentage,
            FilledQuantity,
            FilledQuantityQuote,
            TimeInForce,
            ExecutionAlgoOrder,
            BotOrder,
            TriggerReferencePrice,
            TriggerPrice,
            TriggerOffsetPrice,
            QuoteCurrency,
            BaseCurrency,
            FeesBaseCurrency,
            FeesQuoteCurrency,
            FeesUserCurrency,
            CreationTime,
            LastUpdateTimeUtc,
            ClientOrderId,
            ApiKeyUniqueId,
            Exchange,
            Site,
        ];

        /// <summary>
        /// These are the columns shown by default. Key, UniqueId, Id, Type and ApiKeyUniqueId are
        /// in All but not here, so they start hidden and have to be switched on.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWOrderDTO, int>> Visible =
        [
            Exchange,
            AccountName,
            OrderCreationSource,
            ExchangeInstrumentKind,
            OrderState,
            OrderType,
            ReduceOnly,
            PostOnly,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            ActionText,
            QuantityExchangeUnit,
            QuantityExchange,
            Price,
            FilledPercentage,
            FilledQuantity,
            FilledQuantityQuote,
            BuySell,
            OrderSide,
            PositionSide,
            QuoteCurrency,
            BaseCurrency,
            AveragePrice,
            TimeInForce,
            ExecutionAlgoOrder,
            TriggerReferencePrice,
            TriggerPrice,
            TriggerOffsetPrice,
            FeesBaseCurrency,
            FeesQuoteCurrency,
            FeesUserCurrency,
            CreationTime,
            LastUpdateTimeUtc,
            ClientOrderId,
            BotOrder,
            Site,
        ];

        /// <summary>
        /// This is the set offered for export. Key is not in it.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWOrderDTO, int>> Exportable =
        [
            UniqueId,
            ClientOrderId,
            PostOnly,
            ReduceOnly,
            OrderState,
            OrderType,
            OrderCreationSource,
            Id,
            CreationTime,
            LastUpdateTimeUtc,
            ExchangeInstrumentKind,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            QuantityExchange,
            QuoteCurrency,
            BaseCurrency,
            Price,
            TimeInForce,
            FilledPercentage,
            FilledQuantity,
            FilledQuantityQuote,
            AveragePrice,
            FeesBaseCurrency,
            FeesQuoteCurrency,
            FeesUserCurrency,
            TriggerPrice,
            TriggerReferencePrice,
            TriggerOffsetPrice,
            Exchange,
            AccountName,
            ApiKeyUniqueId,
            ActionText,
            QuantityExchangeUnit,
            ExchangeInstrumentKind,
            BuySell,
            OrderSide,
            PositionSide,
            ExecutionAlgoOrder,
            BotOrder,
            Site,
        ];

        /// <summary>
        /// Columns restricted to simple property bindings so custom bindings can offer a little more freedom.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWOrderDTO, int>> Groupable =
        [
            ExchangeInstrumentKind,
            OrderState,
            AccountName,
            OrderCreationSource,
            OrderType,
            ReduceOnly,
            PostOnly,
            SymbolSW,
            SymbolExchange,
            SymbolDisplay,
            Type,
            OrderSide,
            PositionSide,
            BuySell,
            QuoteCurrency,
            BaseCurrency,
            TimeInForce,
            ExecutionAlgoOrder,
            BotOrder,
            Exchange,
        ];

        /// <summary>
        /// All displayable columns that currently have bindings configured.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<SWOrderDTO, int>> Sortable = All;
    }

    public static VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<SWOrderDTOViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
    {
        // The notification scheduler falls back from the argument to DataGridDefaults and then to
        // Scheduler.Immediate. With Immediate, change notifications run synchronously on the
        // thread that raises them. With the defaults, at most 3 pages of 60 rows, 180 rows in all,
        // are tracked.
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> options = new()
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow),
        };

        return options;
    }

    /// <summary>
    /// This builds a new options instance on every read, so callers never share or alter one
    /// another's options.
    /// </summary>
    public static VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    public static VirtualGrid<SWOrderDTO, int, SWOrderDTOViewModel> CreateGrid(
        ISourceCache<SWOrderDTO, int> sourceCache,
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<SWOrderDTOViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        // With no options supplied, the toggle command and configureRow go straight into the
        // default options, and no wrapping is needed.
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> effectiveOptions =
            options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // Caller options combined with an override are copied field by field into a new instance.
        // Any option property not listed below is lost on this path, so a new option on
        // VirtualizingRowCollectionOptions has to be added here too. Caller options with no
        // overrides are used as given.
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            // If the caller supplied explicit options we still want to honour the provided command/configuration overrides.
            effectiveOptions = new VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel>()
            {
                PageSize = options.PageSize,
                FocusPageRadius = options.FocusPageRadius,
                MaxConcurrentPageLoads = options.MaxConcurrentPageLoads,
                MaxTrackedPages = options.MaxTrackedPages,
                DiagnosticsSink = options.DiagnosticsSink,
                NotificationScheduler = options.NotificationScheduler,
                PlaceholderFactory = options.PlaceholderFactory,
                PageHydrator = options.PageHydrator,
                TraceSink = options.TraceSink,
                RowViewModelFactory = projection =>
                {
                    // The caller's factory builds the row first. The toggle command only fills an
                    // empty slot, so one the factory already set is kept. configureRow runs last,
                    // so it can see and override both.
                    SWOrderDTOViewModel row = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand is not null && row.ToggleGroupCommand is null)
                    {
                        row.ToggleGroupCommand = toggleGroupCommand;
                    }

                    configureRow?.Invoke(row);
                    return row;
                },
            };
        }

        // Rows are keyed by UniqueId.
        VirtualGrid<SWOrderDTO, int, SWOrderDTOViewModel> grid = new(
            sourceCache,
            item => item.UniqueId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // The grid starts with every column available. Which ones are shown is left to the caller.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    public static DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> CreateDataGrid(
        ISourceCache<SWOrderDTO, int> sourceCache,
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<SWOrderDTOViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        if (sourceCache is null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> viewModel = CreateDataGrid();
        // The configurator is stored before Connect. GridFactory reads RowConfigurator each time
        // it runs, so grids built from then on pick it up.
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(Columns.All, Columns.Visible);
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    public static DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> CreateDataGrid()
    {
        DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> viewModel = new()
        {
            DefaultAllColumns = Columns.All,
            DefaultVisibleColumns = Columns.Visible,
        };

        // The lambda captures viewModel and reads RowConfigurator when it is invoked, not when it
        // is assigned. A configurator set after this point is still applied to later grids. The
        // factory's toggle command is passed on as the override, so it reaches rows even when
        // explicit options are given.
        viewModel.GridFactory = (cache,
                                 toggleCommand,
                                 options,
                                 projectionScheduler,
                                 keyStringSelector,
                                 keyComparer) =>
            CreateGrid(
                cache,
                options,
                projectionScheduler,
                toggleCommand,
                viewModel.RowConfigurator,
                keyStringSelector,
                keyComparer);

        return viewModel;
    }

    public static DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> CreateDataGrid(ISourceCache<SWOrderDTO, int> sourceCache, Action<SWOrderDTOViewModel> configureRow)
    {
        VirtualizingRowCollectionOptions<SWOrderDTO, int, SWOrderDTOViewModel> options =
            CreateDefaultRowCollectionOptions(
                notificationScheduler: DataGridDefaults.NotificationScheduler,
                configureRow: configureRow);

        return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow);
    }

    /// <summary>
    /// configureRow runs after ToggleGroupCommand is assigned, so it can read or replace that
    /// command.
    /// </summary>
    public static SWOrderDTOViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<SWOrderDTOViewModel>? configureRow = null)
    {
        SWOrderDTOViewModel rowViewModel = new()
        {
            ToggleGroupCommand = toggleGroupCommand,
        };

        configureRow?.Invoke(rowViewModel);
        return rowViewModel;
    }
}
