/*
 * Defines the columns of a virtualized data grid whose rows are UIAlgoRepresentation objects, with
 * one attribute-tagged private static method per column. Each method reads one row and returns its
 * cell value. Its attribute sets the header, sort and group permissions, default visibility,
 * column and cell-settings types, number format, group aggregator and sentiment calculator. The
 * partial class is tagged VirtualGridMetadata with GenerateViewModel set, and none of its methods
 * call each other; they are reached through that metadata. Most columns copy or wrap a single
 * field, while Display State and Action derive their values from several state flags through
 * ordered switch arms.
 */
using MITEVEX.Core.ViewModels.ViewModels.DataGrid;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.Utilities.Algos;
using MITEVEX.WebService.Models;
using static VirtualGrid.Avalonia.TreeDataGridSupport.Columns.InbuiltColumnTypes;
using VirtualGrid.Avalonia.Utils;
using BoolColumn = MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.BoolColumn;
using PercentageColumn = MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.PercentageColumn;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Algos;

[VirtualGridMetadata(typeof(UIAlgoRepresentation), GenerateViewModel = true)]
public partial class UIAlgoRepresentationGridMetadata
{
    /// <summary>
    /// The algo's Guid is the row key. It is hidden by default and cannot be sorted or grouped, so
    /// rows are identified by it without it being shown.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static Guid AlgoGuid(UIAlgoRepresentation dto) => dto.AlgoGuid;

    /// <summary>
    /// Unlike most columns, this one names its own column type and cell-settings view model instead
    /// of the default text rendering for a nullable enum.
    /// </summary>
    [GridColumn("Exchange", AllowSort = true, AllowGroup=true, ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    private static ExchangeName? Exchange(UIAlgoRepresentation dto) => dto.ExchangeName;

    /// <summary>
    /// A missing account name becomes an empty string, so rows with null and rows with empty names
    /// sort and group as one value.
    /// </summary>
    [GridColumn("Acc. Name", AllowSort = true, AllowGroup=true)]
    private static string AccountName(UIAlgoRepresentation dto) => dto.AccountName ?? string.Empty;

    /// <summary>
    /// The third argument to SymbolValue.From is SymbolSW in both symbol columns. This column also
    /// passes SymbolSW as the second argument, and a missing API key id is passed as an empty
    /// string.
    /// </summary>
    [GridCalculatedColumn("Symbol (SW)", AllowSort = true, AllowGroup=true, Aggregate = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolSW(UIAlgoRepresentation dto) => SymbolValue.From(dto.SWDisplayBaseCurrency, dto.SymbolSW, dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId ?? "");

    /// <summary>
    /// Differs from SymbolSW only in the second argument, which here is the exchange's own symbol.
    /// The third argument and the key fallback are the same.
    /// </summary>
    [GridCalculatedColumn("Symbol (Exch)", AllowSort = true, AllowGroup=true, Aggregate = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolExchange(UIAlgoRepresentation dto) => SymbolValue.From(dto.SWDisplayBaseCurrency, dto.SymbolExchange, dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId ?? "");

    /// <summary>
    /// This visible-by-default symbol column hands the whole row to SymbolDisplayValue.From. Unlike
    /// the two columns above, it passes ApiKeyUniqueId without replacing null.
    /// </summary>
    [GridCalculatedColumn("Symbol", AllowSort = true, AllowGroup=true, Aggregate = true, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolDisplayValue SymbolDisplay(UIAlgoRepresentation dto) => SymbolDisplayValue.From(dto, dto.SymbolSW, dto.ApiKeyUniqueId);

    [GridColumn("Type", AllowSort = true, AllowGroup=true)]
    private static InstrumentKind? InstrumentKind(UIAlgoRepresentation dto) => dto.InstrumentKind;

    [GridColumn("Name", AllowSort = true, AllowGroup=true)]
    private static ExecutionAlgoName? AlgoName(UIAlgoRepresentation dto) => dto.AlgoName;

    /// <summary>
    /// Sentiment for the side column comes from SentimentCalculators.OrderSideSentiment. Two other
    /// columns reuse the sentiment of this column's value rather than the sign of their own.
    /// </summary>
    [GridColumn("Side", AllowSort = true, AllowGroup=true, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.OrderSideSentiment))]
    private static OrderSide? OrderSide(UIAlgoRepresentation dto) => dto.OrderSide;

    /// <summary>
    /// The volume is tagged with the exchange currency. CurrencyValue.Aggregate combines the values
    /// on group rows, and PositiveNegative sets sentiment from the value's sign.
    /// </summary>
    [GridCalculatedColumn("Total Order Volume", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue TotalOrderVolume(UIAlgoRepresentation dto) => CurrencyValue.From(dto.ExchangeCurrency, dto.TotalOrderVolume);
    
    /// <summary>
    /// Same figure in the user's currency as it was when the algo was created, so a later change of
    /// user currency does not relabel old rows. It is formatted to significant digits rather than
    /// having trailing zeros removed.
    /// </summary>
    [GridCalculatedColumn("Total Order Volume (User)", AllowSort = true, VisibleByDefault = true, Format = ColumnFormatting.SignificantDigits, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue TotalOrderVolumeUser(UIAlgoRepresentation dto) => CurrencyValue.From(dto.UserCurrencyAtTimeOfCreation, dto.TotalOrderVolumeUser);

    [GridCalculatedColumn("Volume Placed", AllowSort = true, VisibleByDefault = false, Format = ColumnFormatting.RemoveTrailingZeros, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue VolumePlaced(UIAlgoRepresentation dto) => CurrencyValue.From(dto.ExchangeCurrency, dto.VolumePlaced);

    /// <summary>
    /// The quantity is labelled with the base currency. Its sentiment calculator is this class's
    /// own OrderSide method, so the cell's sentiment follows the row's side instead of the
    /// quantity's sign. Using nameof means renaming OrderSide fails to compile instead of silently
    /// breaking the link.
    /// </summary>
    [GridCalculatedColumn("Filled Quantity", AllowSort = true, Format = ColumnFormatting.RemoveTrailingZeros, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(UIAlgoRepresentationGridMetadata), SentimentCalculatorMethodName = nameof(UIAlgoRepresentationGridMetadata.OrderSide))]
    private static CurrencyValue FilledQuantity(UIAlgoRepresentation dto) => CurrencyValue.From(dto.BaseCurrency, dto.FilledQuantity);

    [GridCalculatedColumn("Filled Quantity (User)", AllowSort = true, VisibleByDefault = false, Format = ColumnFormatting.SignificantDigits, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue FilledQuantityUser(UIAlgoRepresentation dto) => CurrencyValue.From(dto.UserCurrencyAtTimeOfCreation, dto.FilledQuantityUser);

    [GridCalculatedColumn("Avg Exec Price", AllowSort = true, Format = ColumnFormatting.SignificantDigits)]
    private static CurrencyValue AverageExecutionPrice(UIAlgoRepresentation dto) => CurrencyValue.From(dto.QuoteCurrency, dto.AverageExecutionPrice);

    /// <summary>
    /// The progress column also takes its sentiment from OrderSide. The percentage is passed
    /// through unchanged, so its range is whatever the row holds.
    /// </summary>
    [GridColumn("Filled %", AllowSort = true, ColumnType = typeof(ProgressColumn), SentimentCalculatorType = typeof(UIAlgoRepresentationGridMetadata), SentimentCalculatorMethodName = nameof(UIAlgoRepresentationGridMetadata.OrderSide))]
    private static decimal? FilledPercentage(UIAlgoRepresentation dto) => dto.FilledPercentage;

    [GridColumn("Last State", AllowSort = true, AllowGroup=true)]
    private static AlgorithmState? LastKnownState(UIAlgoRepresentation dto) => dto.LastKnownState;

    /// <summary>
    /// Arms are tried top to bottom, so order decides the text. Any non-Failed state with unfilled
    /// orders shows "Open Orders", whether or not the row is historical. Historical rows are
    /// handled before the Archived and StopReason checks. Example: historical, archived, Disrupted
    /// and no unfilled orders gives "Disrupted", because that arm precedes the archived one.
    /// Historical Running, or any historical archived row not caught earlier, shows "Not Started",
    /// as does live Running when archived. States with no arm fall back to the enum name.
    /// </summary>
    [GridColumn("Display State", AllowSort = true, AllowGroup=true, Aggregate = true, VisibleByDefault = false)]
    private static string? DisplayState(UIAlgoRepresentation dto) => dto switch
    {
        { LastKnownState: not AlgorithmState.Failed, HadUnfilledOrders: true } => "Open Orders",
        { IsHistorical: true, LastKnownState: AlgorithmState.Disrupted } => "Disrupted",
        { IsHistorical: true, LastKnownState: AlgorithmState.Running } or { IsHistorical: true, Archived: true } => "Not Started",
        { IsHistorical: true, LastKnownState: AlgorithmState.FinishedRunning } => "Finished Running",
        { IsHistorical: true, LastKnownState: var state } => state.ToString(),
        { LastKnownState: AlgorithmState.Running, Archived: true } => "Not Started",
        { LastKnownState: AlgorithmState.Stopped, StopReason: AlgorithmStopReason.Hibernation } => "Stopped (PC Sleep)",
        { LastKnownState: AlgorithmState.Stopped, StopReason: AlgorithmStopReason.PriceOutOfLimits or AlgorithmStopReason.UpdatedToClose or AlgorithmStopReason.ReduceOnlyMaintenanceMode} => "Stopped (Reduce Only)",
        { LastKnownState: AlgorithmState.FinishedRunning } => "Finished Running",
        { LastKnownState: var state } => state.ToString(),
    };

    /// <summary>
    /// The account load status is checked before the algo state, except in the first arm. That arm
    /// returns Logging for a live, unarchived SendingLogs row with no sent logs and no unfilled
    /// orders, even while the account is still loading. With a READY account, unfilled orders give
    /// Close unless the state is Failed on a live row. Historical rows then give Cancel, or Clean
    /// when archived. After that the state decides the result. Example: READY, live, Running, not
    /// archived, no unfilled orders gives Stop. Any load status not listed, or a state not listed,
    /// yields StartDisabled.
    /// </summary>
    [VirtualGrid.Common.GridCalculatedColumn("Action", AllowSort = true, ColumnType = typeof(AutoColumn))]
private static AlgoButtonText? ActionText(UIAlgoRepresentation dto) => dto switch
{
    { LastKnownState: AlgorithmState.SendingLogs } and { Archived: false, LogsSent: null, HadUnfilledOrders: false }
        => AlgoButtonText.Logging,

    { AccountLoadStatus: null or SWExchangeLoadingStatus.Unset } and { Archived: true } => AlgoButtonText.Clean,
    { AccountLoadStatus: null or SWExchangeLoadingStatus.Unset } => AlgoButtonText.Loading,
    { AccountLoadStatus: SWExchangeLoadingStatus.QueuedForConnection or SWExchangeLoadingStatus.BeingCreated or SWExchangeLoadingStatus.Connecting }
        => AlgoButtonText.Connecting,
    { AccountLoadStatus: SWExchangeLoadingStatus.Disconnected or SWExchangeLoadingStatus.ApiVerificationFailed }
        => AlgoButtonText.Disconnected,
    { AccountLoadStatus: SWExchangeLoadingStatus.READY }
        => dto switch
        {
            _ when dto is { HadUnfilledOrders: true } and ({ IsHistorical: true }
                or { LastKnownState: not AlgorithmState.Failed }) => AlgoButtonText.Close,
            _ when dto is { IsHistorical: true, Archived: false } => AlgoButtonText.Cancel,
            _ when dto is { IsHistorical: true, Archived: true } => AlgoButtonText.Clean,
            _ when dto is { LastKnownState: AlgorithmState.SendingLogs, LogsSent: null } => AlgoButtonText.Logging,
            _ => dto.LastKnownState switch
            {
                AlgorithmState.Pending => AlgoButtonText.StartDisabled,
                AlgorithmState.Running => dto.Archived ? AlgoButtonText.Clean : AlgoButtonText.Stop,
                AlgorithmState.Failed => AlgoButtonText.LogsFailed,
                AlgorithmState.Stopped => dto.Archived ? AlgoButtonText.Clean : AlgoButtonText.Cancel,
                AlgorithmState.SendingLogs => dto.Archived ? AlgoButtonText.Clean : AlgoButtonText.Cancel,
                AlgorithmState.Disrupted => dto.Archived ? AlgoButtonText.Clean : AlgoButtonText.Cancel,
                AlgorithmState.FinishedRunning => dto.Archived ? AlgoButtonText.Clean : AlgoButtonText.Cancel,
                _ => AlgoButtonText.StartDisabled,
            },
        },
    _ => AlgoButtonText.StartDisabled,
};

    /// <summary>
    /// The start time is a plain nullable pass-through; sorting uses the raw DateTime.
    /// </summary>
    [GridColumn("Start Time", AllowSort = true)]
    private static DateTime? StartTime(UIAlgoRepresentation dto) => dto.StartTime;

    [GridColumn("End Time", AllowSort = true, VisibleByDefault = false)]
    private static DateTime? EndTime(UIAlgoRepresentation dto) => dto.EndTime;

    /// <summary>
    /// Group header cells for this column render as text, while ordinary cells use the bool column
    /// type.
    /// </summary>
    [GridColumn("Archived", AllowSort = true, AllowGroup = true, VisibleByDefault = false, ColumnType = typeof(BoolColumn), GroupCellColumnType = typeof(TextColumn))]
    private static bool? Archived(UIAlgoRepresentation dto) => dto.Archived;
    
    [GridCalculatedColumn("Arrival Price", Format = ColumnFormatting.RemoveTrailingZeros, AllowSort = true, VisibleByDefault = false)]
    private static CurrencyValue ArrivalPrice(UIAlgoRepresentation dto) => CurrencyValue.From(dto.QuoteCurrency, dto.ArrivalPrice);

    /// <summary>
    /// Wraps the bps slippage with the user-currency filled quantity and the "bps" unit.
    /// InversePositiveNegative is used here, unlike the volume columns, so the sentiment runs
    /// opposite to the sign. The same construction is repeated for the sweep, VWAP, TWAP and fee
    /// bps columns.
    /// </summary>
    [GridCalculatedColumn("Arrival Slippage (bps)", AllowSort = true, ColumnType = typeof(CurrencyWeightedColumn), Format = ColumnFormatting.SignificantDigits, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative))]
    private static CurrencyValueWeighted ArrivalSlippageBps(UIAlgoRepresentation dto) => CurrencyValueWeighted.From(dto.UserCurrencyAtTimeOfCreation, dto.FilledQuantityUser, _bps, dto.ArrivalSlippageBps);

    /// <summary>
    /// Reference prices such as sweep, VWAP and TWAP are labelled with the quote currency, like the
    /// average execution price.
    /// </summary>
    [GridCalculatedColumn("Sweep Price", Format = ColumnFormatting.SignificantDigits, AllowSort = true, VisibleByDefault = false)]
    private static CurrencyValue SweepPrice(UIAlgoRepresentation dto) => CurrencyValue.From(dto.QuoteCurrency, dto.SweepPrice);

    [GridCalculatedColumn("Sweep Slippage (bps)", AllowSort = true, ColumnType = typeof(CurrencyWeightedColumn), Format = ColumnFormatting.SignificantDigits, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative))]
    private static CurrencyValueWeighted SweepSlippageBps(UIAlgoRepresentation dto) => CurrencyValueWeighted.From(dto.UserCurrencyAtTimeOfCreation, dto.FilledQuantityUser, _bps, dto.SweepSlippageBps);

    [GridCalculatedColumn("Market VWAP", Format = ColumnFormatting.SignificantDigits, AllowSort = true, VisibleByDefault = false)]
    private static CurrencyValue MarketVWAP(UIAlgoRepresentation dto) => CurrencyValue.From(dto.QuoteCurrency, dto.MarketVWAP);

    [GridCalculatedColumn("VWAP Slippage (bps)", AllowSort = true, ColumnType = typeof(CurrencyWeightedColumn), Format = ColumnFormatting.SignificantDigits, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative))]
    private static CurrencyValueWeighted VwapSlippageBps(UIAlgoRepresentation dto) => CurrencyValueWeighted.From(dto.UserCurrencyAtTimeOfCreation, dto.FilledQuantityUser, _bps, dto.VwapSlippageBps);

    [GridCalculatedColumn("Market TWAP", Format = ColumnFormatting.SignificantDigits, AllowSort = true, VisibleByDefault = false)]
    private static CurrencyValue MarketTWAP(UIAlgoRepresentation dto) => CurrencyValue.From(dto.QuoteCurrency, dto.MarketTWAP);

    [GridCalculatedColumn("TWAP Slippage (bps)", AllowSort = true, ColumnType = typeof(CurrencyWeightedColumn), Format = ColumnFormatting.SignificantDigits, SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative))]
    private static CurrencyValueWeighted TwapSlippageBps(UIAlgoRepresentation dto) => CurrencyValueWeighted.From(dto.UserCurrencyAtTimeOfCreation, dto.FilledQuantityUser, _bps, dto.TwapSlippageBps);

    [GridCalculatedColumn("Exchange Fees (User)", AllowSort = true)]
    private static CurrencyValue ExchangeFeesUser(UIAlgoRepresentation dto) => CurrencyValue.From(dto.UserCurrencyAtTimeOfCreation, dto.ExchangeFeesUser);

    /// <summary>
    /// Built like the slippage columns, but without a format or a sentiment calculator, so both
    /// fall back to the column's defaults.
    /// </summary>
    [GridCalculatedColumn("Exchange Fee (bps)", AllowSort = true, ColumnType = typeof(CurrencyWeightedColumn))]
    private static CurrencyValueWeighted ExchangeFeesBps(UIAlgoRepresentation dto) => CurrencyValueWeighted.From(dto.UserCurrencyAtTimeOfCreation, dto.FilledQuantityUser, _bps, dto.ExchangeFeesBps);

    /// <summary>
    /// The maker and participation percentages pass the raw decimal to a percentage column. Whether
    /// a value is treated as a fraction or as whole percent is decided by that column type.
    /// </summary>
    [GridColumn("Maker Percentage", AllowSort = true, ColumnType = typeof(PercentageColumn), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? MakerPercentage(UIAlgoRepresentation dto) => dto.MakerPercentage;

    [GridColumn("Participation Rate", AllowSort = true, ColumnType = typeof(PercentageColumn), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? ParticipationRate(UIAlgoRepresentation dto) => dto.ParticipationRate;

    [GridColumn("Base Currency", AllowSort = true, AllowGroup=true, VisibleByDefault = false)]
    private static string? BaseCurrency(UIAlgoRepresentation dto) => dto.BaseCurrency;

    [GridColumn("Base Currency Display", AllowSort = true, VisibleByDefault = false)]
    private static string? SWDisplayBaseCurrency(UIAlgoRepresentation dto) => dto.SWDisplayBaseCurrency;

    [GridColumn("Quote Currency", AllowSort = true, VisibleByDefault = false)]
    private static string? QuoteCurrency(UIAlgoRepresentation dto) => dto.QuoteCurrency;

    [GridColumn("Exchange Currency", AllowSort = true, VisibleByDefault = false)]
    private static string? ExchangeCurrency(UIAlgoRepresentation dto) => dto.ExchangeCurrency;

    [GridColumn("Stop Reason", AllowSort = true, AllowGroup=true, VisibleByDefault = false)]
    private static AlgorithmStopReason? StopReason(UIAlgoRepresentation dto) => dto.StopReason;
    
    /// <summary>
    /// The declared return type is nullable, but the coalescing means this column never returns
    /// null.
    /// </summary>
    [GridColumn("API Key UniqueId", AllowSort = true, AllowGroup=true, VisibleByDefault = false)]
    private static string? ApiKeyUniqueId(UIAlgoRepresentation dto) => dto.ApiKeyUniqueId ?? string.Empty;

    [GridColumn("IsHistorical", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static bool? IsHistorical(UIAlgoRepresentation dto) => dto.IsHistorical;

    [GridColumn("HadUnfilledOrders", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static bool? HadUnfilledOrders(UIAlgoRepresentation dto) => dto.HadUnfilledOrders;

    [GridColumn("CreationTime", AllowSort = true, VisibleByDefault = false)]
    private static DateTime? CreationTime(UIAlgoRepresentation dto) => dto.CreationTime;

    /// <summary>
    /// Historical rows always show a blank cell here, even if the row still carries a count, so
    /// only live algos report open orders.
    /// </summary>
    [GridColumn("Number of Open Orders", AllowSort = true, VisibleByDefault = false)]
    private static int? NumberOfOpenOrders(UIAlgoRepresentation dto) => dto.IsHistorical ? null : dto.NumberOfOpenOrders;

    [GridColumn("Number of Failed Orders", AllowSort = true, VisibleByDefault = false)]
    private static int? NumberOfFailedOrders(UIAlgoRepresentation dto) => dto.NumberOfFailedOrders;

    /// <summary>
    /// CanBeShown = false is set on this and the next two columns, so their values exist for the
    /// grid but are kept out of the columns a user can display.
    /// </summary>
    [GridColumn("Acknowledged Failed Orders", AllowSort = true, VisibleByDefault = false, CanBeShown = false)]
    private static int? NumberOfAcknowledgedFailedOrders(UIAlgoRepresentation dto) => dto.NumberOfAcknowledgedFailedOrders;

    [GridColumn("Hedge Mode", AllowSort = true, AllowGroup = true, VisibleByDefault = false, CanBeShown = false)]
    private static bool? HedgeMode(UIAlgoRepresentation dto) => dto.HedgeMode;

    [GridColumn("Leverage", AllowSort = true, VisibleByDefault = false, CanBeShown = false)]
    private static decimal? LeverageInCurrentMarginMode(UIAlgoRepresentation dto) => dto.LeverageInCurrentMarginMode;

    /// <summary>
    /// This unit label is passed to CurrencyValueWeighted.From by all five bps columns.
    /// </summary>
    private const string _bps = "bps";

    /// <summary>
    /// Returns 0 for every row, so this column carries no row data. Its empty header,
    /// ContextMenuColumn type and disabled aggregation set it apart from the data columns.
    /// </summary>
    [GridCalculatedColumn("", ColumnType = typeof(ContextMenuColumn), Aggregate = false, VisibleByDefault = false)]
    private static int Menu(UIAlgoRepresentation c) => 0;
}
