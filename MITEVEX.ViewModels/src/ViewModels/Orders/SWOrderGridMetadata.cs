/*
 * Defines the columns of the orders grid. Each static method turns one SWOrderDTO into one cell
 * value, and its attribute gives the header, sort, group and visibility rules, column type,
 * format, aggregation and sentiment colouring. The class is partial and marked with
 * GenerateViewModel. Most columns read a DTO property straight through. Quantity and Price also
 * look up the instrument through DesktopServices.Subway to get a step size, and they wrap the
 * value so the cell can be edited. The Cancel column reads the shared
 * OrdersDTOSource.ClearedFromOrders set. Columns that need colouring tied to the order's side
 * point to the two public BuySell overloads by name.
 */
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.WebService.Models;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Common;
using PositionSide = MITEVEX.Models.EngineModels.PositionSide;
using VirtualGrid.Avalonia.Utils;
using BoolColumn = VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.BoolColumn;

namespace MITEVEX.ViewModels.ViewModels.Orders;

[VirtualGridMetadata(typeof(SWOrderDTO), GenerateViewModel = true)]
public partial class SWOrderGridMetadata
{
    /// <summary>
    /// UniqueId is the row key. It is an int, which matches the int key type in
    /// RowPresentation&lt;SWOrderDTO, int&gt;. It is hidden and can be neither sorted nor grouped,
    /// so it only identifies rows.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    static private int UniqueId(SWOrderDTO dto) => dto.UniqueId;

    [GridColumn("Exchange", AllowSort = true, AllowGroup = true, ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    static private ExchangeName? Exchange(SWOrderDTO dto) => dto.ExchangeName;

    [GridColumn("Acc. Name", AllowSort = true, AllowGroup = true)]
    static private string AccountName(SWOrderDTO dto) => dto.AccountName;

    [GridColumn("Site", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private ExchangeSite? Site(SWOrderDTO dto) => dto.ExchangeSite;

    /// <summary>
    /// Only this symbol column aggregates. dto.SymbolSW is passed both as the shown symbol and as
    /// the third argument.
    /// </summary>
    [GridCalculatedColumn("Symbol (MITEVEX)", AllowSort = true, AllowGroup = true, Aggregate = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    static private SymbolValue SymbolSW(SWOrderDTO dto) => SymbolValue.From(dto.SWDisplayBaseCurrency, dto.SymbolSW, dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId);

    /// <summary>
    /// Same as the MITEVEX symbol column except that the exchange's own symbol is shown. The third
    /// argument is still SymbolSW, so both columns carry the same internal symbol.
    /// </summary>
    [GridCalculatedColumn("Symbol (Exch)", AllowSort = true, AllowGroup = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    static private SymbolValue SymbolExchange(SWOrderDTO dto) => SymbolValue.From(dto.SWDisplayBaseCurrency, dto.SymbolExchange, dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId);

    [GridCalculatedColumn("Symbol", AllowSort = true, AllowGroup = true, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    static private SymbolDisplayValue SymbolDisplay(SWOrderDTO dto) => SymbolDisplayValue.From(dto, dto.SymbolSW, dto.ApiKeyUniqueId);

    [GridColumn("Id", AllowSort = true, VisibleByDefault = false)]
    static private string Id(SWOrderDTO dto) => dto.Id;

    [GridColumn("Type", AllowSort = true, AllowGroup = true)]
    static private InstrumentKind? Type(SWOrderDTO dto) => dto.InstrumentKind;

    [GridColumn("Buy/Sell", AllowSort = true, AllowGroup = true, VisibleByDefault = false, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.BuySellSentiment))]
    static private BuySell? BuySell(SWOrderDTO dto) => dto.BuySell;

    [GridColumn("Order Side",  AllowSort = true, AllowGroup = true, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.OrderSideSentiment))]
    static private OrderSide? OrderSide(SWOrderDTO dto) => dto.OrderSide;

    /// <summary>
    /// The sentiment comes from this class's BuySell overload that takes PositionSide?. That
    /// overload ignores the position side and colours the cell by the order's BuySell.
    /// </summary>
    [GridColumn("Position Side", AllowSort = true, AllowGroup = true, ColumnType = typeof(MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.PositionSide), VisibleByDefault = false, SentimentCalculatorType = typeof(SWOrderGridMetadata), SentimentCalculatorMethodName = nameof(BuySell))]
    static private PositionSide? PositionSide(SWOrderDTO dto) => dto.PositionSide;

    [GridCalculatedColumn("Qty (exch)", AllowSort = true, ColumnType = typeof(PrivateEditableCurrencyColumn), Format = ColumnFormatting.RemoveTrailingZeros, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    static private EditableCurrencyValue? QuantityExchange(SWOrderDTO dto)
    {
        try
        {
            // With no API key the exchange cannot be looked up, so the cell stays empty.
            if (dto.ApiKeyUniqueId == null)
                return null;

            decimal? tickSize = null;
            SWInstrumentDTO? instrument = null;

            // The bool that TryGetSWExchange returns is ignored. Success is judged only by whether
            // exchange came back non-null.
            DesktopServices.Subway.TryGetSWExchange(dto.ApiKeyUniqueId, out var exchange);
            // The "== true" turns a null from the ?. call into false. instrument is therefore only
            // used after a lookup that succeeded.
            if (exchange != null && exchange?.IBob.TryGetSWInstrument(dto.SymbolSW, out instrument) == true)
            {
                tickSize = instrument.QuantityStepSize;
            }

            // When the instrument is unknown, the step falls back to 0.000000001. Unlike Price, no
            // instrument object is passed here. Whether the cell can be edited and the edit task
            // come from the order's state.
            return EditableCurrencyValue.CreateIfNotNullOrZero(dto.QuantityExchangeUnit, dto.QuantityExchange, OrderIsInEditableState(dto), GetEditQuantityTask(dto), tickSize ?? 0.000000001M, null, 0, null, dto.BuySell);
        }
        catch (Exception ex)
        {
            // An exception becomes a logged message with the column name as context and an empty
            // cell, so one bad row does not break rendering.
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, "QuantityExchange");
            return null;
        }
    }

    /// <summary>
    /// Aggregation is turned off, yet an aggregator method is still named for this column.
    /// </summary>
    [GridCalculatedColumn("Price", AllowSort = true, ColumnType = typeof(EditableCurrencyColumn), Format = ColumnFormatting.RemoveTrailingZeros, Aggregate = false, AggregatorType = typeof(SWOrderGridMetadata), AggregatorMethodName = nameof(AggregatePrice))]
    static private EditableCurrencyValue? Price(SWOrderDTO dto)
    {
        try
        {
            // Follows the same steps as QuantityExchange, but uses the quote currency, the price
            // step size and the order price.
            if (dto.ApiKeyUniqueId == null)
                return null;
            decimal? tickSize = null;
            SWInstrumentDTO? instrument = null;

            DesktopServices.Subway.TryGetSWExchange(dto.ApiKeyUniqueId, out var exchange);
            if (exchange != null && exchange?.IBob.TryGetSWInstrument(dto.SymbolSW, out instrument) == true)
            {
                tickSize = instrument?.PriceStepSize;
            }

            // Unlike QuantityExchange, this passes the instrument that was found (or null) on to
            // the editable value.
            return EditableCurrencyValue.CreateIfNotNullOrZero(dto.QuoteCurrency, dto.Price, OrderIsInEditableState(dto), GetEditPriceTask(dto), tickSize ?? 0.000000001M, instrument, 0, null, dto.BuySell);
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, "Price");
            return null;
        }
    }

    /// <summary>
    /// The only column formatted by significant digits. Other price columns strip trailing zeros
    /// instead.
    /// </summary>
    [GridCalculatedColumn("Fill Price", AllowSort = true, Aggregate = false, Format = ColumnFormatting.SignificantDigits)]
    static private CurrencyValue AveragePrice(SWOrderDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.AveragePrice);

    [GridCalculatedColumn("Filled Quantity Quote", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), VisibleByDefault = false)]
    static private CurrencyValue FilledQuantityQuote(SWOrderDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.FilledQuantityQuote);

    /// <summary>
    /// Filled quantity is labelled with the exchange quantity unit, not the base currency. Group
    /// rows sum it through CurrencyValue.Aggregate.
    /// </summary>
    [GridCalculatedColumn("Filled Quantity", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    static private CurrencyValue FilledQuantity(SWOrderDTO dto) => CurrencyValue.From(dto.QuantityExchangeUnit, dto.FilledQuantity);

    [GridColumn("Type (Exch)", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private ExchangeInstrumentKind? ExchangeInstrumentKind(SWOrderDTO dto) => dto.ExchangeInstrumentKind;

    [GridColumn("Order Type", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private OrderType? OrderType(SWOrderDTO dto) => dto.OrderType;

    [GridColumn("Order State", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private OrderState? OrderState(SWOrderDTO dto) => dto.OrderState;

    [GridColumn("Time in Force", AllowSort = true, VisibleByDefault = false)]
    static private TimeInForce? TimeInForce(SWOrderDTO dto) => dto.TimeInForce;

    /// <summary>
    /// Bool cells use BoolColumn, but group header cells fall back to TextColumn.
    /// </summary>
    [GridColumn("Post Only", AllowSort = true, AllowGroup = true, VisibleByDefault = false, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static private bool? PostOnly(SWOrderDTO dto) => dto.PostOnly;

    [GridColumn("Reduce Only", AllowSort = true, AllowGroup = true, VisibleByDefault = false, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static private bool? ReduceOnly(SWOrderDTO dto) => dto.ReduceOnly;

    [GridColumn("Algo Order", AllowSort = true, AllowGroup = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static private bool? ExecutionAlgoOrder(SWOrderDTO dto) => dto.ExecutionAlgoOrder;

    [GridColumn("Bot Order", AllowSort = true, AllowGroup = true, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    static private bool? BotOrder(SWOrderDTO dto) => dto.BotOrder;

    [GridCalculatedColumn("Trigger Price", AllowSort = true, VisibleByDefault = false, Format = ColumnFormatting.RemoveTrailingZeros)]
    static private CurrencyValue TriggerPrice(SWOrderDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.TriggerPrice);

    [GridColumn("Trigger Reference Price", AllowSort = true, VisibleByDefault = false, Format = ColumnFormatting.RemoveTrailingZeros)]
    static private TriggerReferencePrice? TriggerReferencePrice(SWOrderDTO dto) => dto.TriggerReferencePrice;

    [GridCalculatedColumn("Trigger Offset Price", AllowSort = true, VisibleByDefault = false, Format = ColumnFormatting.RemoveTrailingZeros)]
    static private CurrencyValue TriggerOffsetPrice(SWOrderDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.TriggerOffsetPrice);

    [GridCalculatedColumn("Fee (Quote)", AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), VisibleByDefault = false)]
    static private CurrencyValue FeesQuoteCurrency(SWOrderDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.FeesQuoteCurrency);

    /// <summary>
    /// The fee in base currency is labelled with dto.BaseCurrency, while the quote and user fee
    /// columns use their own currencies.
    /// </summary>
    [GridCalculatedColumn("Fee (Base)", AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), VisibleByDefault = false)]
    static private CurrencyValue FeesBaseCurrency(SWOrderDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.FeesBaseCurrency);

    /// <summary>
    /// Shown through UserCurrencyColumn, so this value is in the user's currency and not the
    /// exchange's.
    /// </summary>
    [GridCalculatedColumn("Fee", AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), VisibleByDefault = false, ColumnType = typeof(UserCurrencyColumn))]
    static private CurrencyValue FeesUserCurrency(SWOrderDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.FeesUserCurrency);

    [GridColumn("Qty (Exch) Unit", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private string QuantityExchangeUnit(SWOrderDTO dto) => dto.QuantityExchangeUnit;

    [GridColumn("Curr (Quote)", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private string QuoteCurrency(SWOrderDTO dto) => dto.QuoteCurrency;

    [GridColumn("Curr (Base)", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private string BaseCurrency(SWOrderDTO dto) => dto.BaseCurrency;

    [GridColumn("Order ID", AllowSort = true, VisibleByDefault = false)]
    static private string ClientOrderId(SWOrderDTO dto) => dto.ClientOrderId;

    [GridCalculatedColumn("Cancel", AllowSort = true, Aggregate = false, ColumnType = typeof(VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes.AutoColumn))]
    static private OrderActionText? ActionText(SWOrderDTO dto)
    {
        try
        {
            // An order in ClearedFromOrders always shows Remove. Otherwise an active order shows
            // Cancel and an inactive one shows Remove.
            return OrdersDTOSource.ClearedFromOrders.Contains(dto.UniqueId) ? OrderActionText.Remove : dto.IsActive ? OrderActionText.Cancel : OrderActionText.Remove;
        }
        catch (Exception ex)
        {
            // A failure is logged once under "ActionText" and leaves the action cell empty.
            GlobalServices.Logger.LogErrorMessageOnce(ex.Message, "ActionText");
            return null;
        }
    }

    [GridColumn("Filled %", AllowSort = true, SentimentCalculatorType = typeof(SWOrderGridMetadata), SentimentCalculatorMethodName = nameof(BuySell), ColumnType = typeof(ProgressColumn))]
    static private decimal? FilledPercentage(SWOrderDTO dto)
    {
        // A zero order quantity returns 0 rather than dividing by zero. A missing filled quantity
        // also gives 0.
        if (dto.QuantityExchange == 0M || dto.FilledQuantity == null)
            return 0M;
        // Math.Abs makes a signed quantity give a positive percentage. For example, filled -0.5 of
        // quantity 2 gives |-0.25 × 100| = 25.
        return Math.Abs(dto.FilledQuantity.Value /dto.QuantityExchange * 100M);
    }

    /// <summary>
    /// The value is ExchangeOrPOCOCreationTimeUTC. Aggregation is off, so group rows show no time.
    /// </summary>
    [GridColumn("Creation Time UTC", AllowSort = true, VisibleByDefault = false, Aggregate = false)]
    static private DateTime? CreationTime(SWOrderDTO dto) => dto.ExchangeOrPOCOCreationTimeUTC;

    /// <summary>
    /// The "Reception Time UTC" column shows dto.LastUpdateTimeUTC.
    /// </summary>
    [GridColumn("Reception Time UTC", AllowSort = true, VisibleByDefault = false, Aggregate = false)]
    static private DateTime? LastUpdateTimeUtc(SWOrderDTO dto) => dto.LastUpdateTimeUTC;

    [GridColumn("API Key UniqueId", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    static private string ApiKeyUniqueId(SWOrderDTO dto) => dto.ApiKeyUniqueId;

    /// <summary>
    /// Turns the flags in OrderCreationSource into readable text such as "A | B". Sorting is
    /// allowed; grouping is not.
    /// </summary>
    [GridCalculatedColumn("OrderCreationSourceStr", AllowSort = true, AllowGroup = false, VisibleByDefault = false)]
    static private string? OrderCreationSource(SWOrderDTO dto)
    {
        if (dto.OrderCreationSource == MITEVEX.WebService.Models.OrderCreationSource.Unknown)
        {
            // Unknown returns an empty string, not null, so the cell shows blank text.
            return "";
        }
        List<string> sources = [];
        // Enum.GetValues returns the members in order of their values, so the joined text always
        // lists sources in that order.
        foreach (var src in Enum.GetValues<MITEVEX.WebService.Models.OrderCreationSource>())
        {
            // Unknown is skipped. Otherwise HasFlag would match it for every order if its value is
            // zero.
            if (src == MITEVEX.WebService.Models.OrderCreationSource.Unknown)
            {
                continue;
            }
            // x & (x - 1) is non-zero only when more than one bit is set, so combined members are
            // skipped and only single-bit flags are listed. For example 6 & 5 = 4 is skipped,
            // while 4 & 3 = 0 is kept.
            if (((long)src & ((long)src - 1L)) != 0L)
            {
                continue;
            }
            if (dto.OrderCreationSource.HasFlag(src))
            {
                sources.Add(src.ToString());
            }
        }
        // If no single flag matches, the join gives an empty string.
        return string.Join(" | ", sources);
    }

    /// <summary>
    /// Colours a decimal cell, such as Filled %, by the order's BuySell. The cell value is ignored,
    /// and a null row passes null on.
    /// </summary>
    public static Sentiment BuySell(RowPresentation<SWOrderDTO, int> rowProjection, decimal? value) => SentimentCalculators.BuySellSentiment(rowProjection.Row?.BuySell);
    /// <summary>
    /// The PositionSide? overload gives the Position Side column the same BuySell-based colouring.
    /// </summary>
    public static Sentiment BuySell(RowPresentation<SWOrderDTO, int> rowProjection, PositionSide? value) => SentimentCalculators.BuySellSentiment(rowProjection.Row?.BuySell);
}
