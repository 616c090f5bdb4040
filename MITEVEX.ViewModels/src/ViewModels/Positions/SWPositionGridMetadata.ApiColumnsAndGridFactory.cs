/*
 * Exposes SWPositionDTO values as grid columns through attributed static methods, supplies
 * sentiment calculators that shade cells, and builds virtualizing grids and Avalonia data-grid
 * view models over a DynamicData source cache. The CreateDataGrid overloads create a
 * DataGridViewModel whose GridFactory calls CreateGrid. CreateGrid settles the row-collection
 * options, either defaults or the caller's options wrapped to add a toggle command and row
 * configurator, then builds a VirtualGrid keyed by UniqueId and shows Columns.All. Row view models
 * come from the options' RowViewModelFactory, which in the default case is CreateRowViewModel. The
 * view model's RowConfigurator is read each time the factory runs, not when the factory is
 * assigned.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using PositionSide = MITEVEX.Models.EngineModels.PositionSide;

namespace MITEVEX.ViewModels.ViewModels.Positions;

/// <summary>
/// Grid component mapping for <see cref="SWPositionDTO"/>.
/// </summary>
public partial class SWPositionGridMetadata
{
    /// <summary>
    /// User-currency columns take their currency code from the row's UserCurrency and use
    /// UserCurrencyColumn.
    /// </summary>
    [GridCalculatedColumn("Init Margin", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue), ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue MarginInitialUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.MarginInitialUserCurrency);

    /// <summary>
    /// The settlement-currency margin columns pair the row's SettlementCurrency code with the
    /// amount and have no ColumnType, unlike the user-currency variants. CurrencyValue.Aggregate is
    /// named as the aggregator for group totals.
    /// </summary>
    [GridCalculatedColumn("Init Margin (Settle)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginInitialSettlementCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.SettlementCurrency, dto.MarginInitialSettlementCurrency);

    /// <summary>
    /// The Base and Quote columns follow the same pattern, taking their currency code from
    /// BaseCurrency or QuoteCurrency.
    /// </summary>
    [GridCalculatedColumn("Maint Margin (Base)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginMaintenanceBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.MarginMaintenanceBaseCurrency);

    [GridCalculatedColumn("Maint Margin (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginMaintenanceQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.MarginMaintenanceQuoteCurrency);

    [GridCalculatedColumn("Maint Margin", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue), ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue MarginMaintenanceUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.MarginMaintenanceUserCurrency);

    [GridCalculatedColumn("Maint Margin (Settle)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginMaintenanceSettlementCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.SettlementCurrency, dto.MarginMaintenanceSettlementCurrency);

    /// <summary>
    /// The Total Margin columns repeat the Base, Quote, user and Settle pattern of the Initial and
    /// Maintenance groups.
    /// </summary>
    [GridCalculatedColumn("Total Margin (Base)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginTotalBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.MarginTotalBaseCurrency);

    [GridCalculatedColumn("Total Margin (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginTotalQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.MarginTotalQuoteCurrency);

    [GridCalculatedColumn("Total Margin", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue), ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue MarginTotalUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.MarginTotalUserCurrency);

    [GridCalculatedColumn("Total Margin (Settle)", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue MarginTotalSettlementCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.SettlementCurrency, dto.MarginTotalSettlementCurrency);

    /// <summary>
    /// The column labelled as reception time shows LastUpdateTimeUTC unchanged.
    /// </summary>
    [GridColumn("Reception Time UTC", AllowSort = true, VisibleByDefault = false)]
    private static DateTime LastUpdateTimeUtc(SWPositionDTO dto) => dto.LastUpdateTimeUTC;

    /// <summary>
    /// The value comes from the sign of QuantityExchange, and zero counts as Buy: 0m gives Buy and
    /// -5m gives Sell. The enum is fully qualified because inside this class the simple name
    /// BuySell refers to the method group. Cell shading comes from
    /// SentimentCalculators.BuySellSentiment.
    /// </summary>
    [GridColumn("Buy/Sell", AllowSort = true, AllowGroup = true, VisibleByDefault = false, SentimentCalculatorType = typeof(VirtualDataGrid.SentimentCalculators), SentimentCalculatorMethodName = nameof(VirtualDataGrid.SentimentCalculators.BuySellSentiment))]
    private static BuySell? BuySell(SWPositionDTO dto) => dto.QuantityExchange >= 0m ? MITEVEX.Models.EngineModels.BuySell.Buy : MITEVEX.Models.EngineModels.BuySell.Sell;

    /// <summary>
    /// The percentage columns set Aggregate = false, so group rows get no total. They shade by sign
    /// through SentimentCalculators.PositiveNegative.
    /// </summary>
    [GridColumn("ROI (Exchange)", AllowSort = true, VisibleByDefault = false, Aggregate = false, ColumnType = typeof(PercentageColumn), SentimentCalculatorType = typeof(VirtualDataGrid.SentimentCalculators), SentimentCalculatorMethodName = nameof(VirtualDataGrid.SentimentCalculators.PositiveNegative), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? ROIExchange(SWPositionDTO dto) => dto.ROIExchange;

    [GridColumn("Return on Margin (MITEVEX)", AllowSort = true, VisibleByDefault = false, Aggregate = false, ColumnType = typeof(PercentageColumn), SentimentCalculatorType = typeof(VirtualDataGrid.SentimentCalculators), SentimentCalculatorMethodName = nameof(VirtualDataGrid.SentimentCalculators.PositiveNegative), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? ROMSW(SWPositionDTO dto) => dto.ROMSW;

    [GridColumn("Return on Notional", AllowSort = true, VisibleByDefault = false, Aggregate = false, ColumnType = typeof(PercentageColumn), SentimentCalculatorType = typeof(VirtualDataGrid.SentimentCalculators), SentimentCalculatorMethodName = nameof(VirtualDataGrid.SentimentCalculators.PositiveNegative), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? RON(SWPositionDTO dto) => dto.RON;

    /// <summary>
    /// Unlike the ROI and return columns, % Open Interest has no sentiment calculator and stays
    /// unshaded.
    /// </summary>
    [GridColumn("% Open Interest", AllowSort = true, VisibleByDefault = false, Aggregate = false, ColumnType = typeof(PercentageColumn), CellSettingsType = typeof(PercentageColumnSettingsViewModel))]
    private static decimal? PercentageOfOpenInterest(SWPositionDTO dto) => dto.PercentageOfOpenInterest;

    /// <summary>
    /// The "currency" paired with open interest is the row's QuantityExchangeUnit, so the figure is
    /// labelled and aggregated by quantity unit.
    /// </summary>
    [GridCalculatedColumn("Open Interest", AllowSort = true, VisibleByDefault = false, AggregatorMethodName = nameof(CurrencyValue.Aggregate), AggregatorType = typeof(CurrencyValue))]
    private static CurrencyValue InstrumentOpenInterest(SWPositionDTO dto) => CurrencyValue.From(dto.QuantityExchangeUnit, dto.InstrumentOpenInterest);

    /// <summary>
    /// This is one of the few string columns that allows grouping, so rows can be bucketed per API
    /// key.
    /// </summary>
    [GridColumn("API Key UniqueId", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static string? ApiKeyUniqueId(SWPositionDTO dto) => dto.ApiKeyUniqueId;

    /// <summary>
    /// The column is neither sortable nor groupable and does not aggregate. A null value passes
    /// through as null.
    /// </summary>
    [GridColumn("Can Adjust Margin", AllowSort = false, Aggregate = false, VisibleByDefault = false, AllowGroup = false)]
    private static bool? CanAdjustMargin(SWPositionDTO dto) => dto.CanAdjustMargin;

    /// <summary>
    /// The value argument is ignored, and shading depends only on
    /// AbsoluteLiquidationPercentageFromMark. Bands are strict: 0.25 gives Negative, 0.5 gives
    /// MinorNegative, and 0.8 or higher gives Neutral.
    /// </summary>
    public static Sentiment LiquidationPercentageSentiment(RowPresentation<SWPositionDTO, int> row, string value)
    {
        // Any exception while reading the row is logged and then mapped to Neutral, so one bad row
        // does not stop the cells from rendering.
        try
        {
            // Neutral stays as the result when the percentage is 0.8 or above.
            Sentiment computedSentiment = Sentiment.Neutral;

            // A null row gives 0m here, so it is shaded Negative rather than Neutral.
            decimal percentage = row.Row?.AbsoluteLiquidationPercentageFromMark ?? 0m;
            // The lower bound is exclusive, so exactly 0.3m falls into the MinorNegative band.
            if (percentage < 0.3m)
            {
                computedSentiment = Sentiment.Negative;
            }
            else if (percentage < 0.8m)
            {
                computedSentiment = Sentiment.MinorNegative;
            }

            return computedSentiment;
        }
        catch (Exception e)
        {
            // The message is logged under this method's name through LogErrorMessageOnce before
            // the Neutral fallback is returned.
            GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(LiquidationPercentageSentiment));
            return Sentiment.Neutral;
        }
    }

    /// <summary>
    /// The PositionSide argument is ignored. The sign of QuantityExchange decides the result, using
    /// the same zero-is-Buy rule as the Buy/Sell column.
    /// </summary>
    public static Sentiment BuySell(RowPresentation<SWPositionDTO, int> row, PositionSide value)
    {
        // A row without data, such as one whose page is not yet loaded, is shaded Neutral instead
        // of throwing.
        if (row.Row == null)
            return Sentiment.Neutral;

        // Zero quantity is shaded Positive, matching the Buy value shown for zero.
        if (row.Row.QuantityExchange >= 0m)
            return Sentiment.Positive;
        return Sentiment.Negative;
    }

    /// <summary>
    /// The shade is fixed: every value, zero and positive included, gives MinorNegative.
    /// </summary>
    public static Sentiment NegativeLow(CurrencyValue value) => Sentiment.MinorNegative;

    /// <summary>
    /// Gets the default row collection options for <see cref="SWPositionDTO"/>.
    /// </summary>
    public static VirtualizingRowCollectionOptions<SWPositionDTO, int, SWPositionDTOViewModel> CreateDefaultRowCollectionOptions(
        IScheduler? notificationScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<SWPositionDTOViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3) => new()
    {
        PageSize = pageSize,
        MaxTrackedPages = maxTrackedPages,
        NotificationScheduler = notificationScheduler ?? DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
        RowViewModelFactory = _ => CreateRowViewModel(toggleGroupCommand, configureRow),
    };

    /// <summary>
    /// Gets the default row collection options for <see cref="SWPositionDTO"/>.
    /// </summary>
    public static VirtualizingRowCollectionOptions<SWPositionDTO, int, SWPositionDTOViewModel> DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates a <see cref="VirtualGrid.Common.VirtualGrid{TDto,TUniqueKey}"/> for <see cref="SWPositionDTO"/> with all columns configured.
    /// </summary>
    public static VirtualGrid<SWPositionDTO, int, SWPositionDTOViewModel> CreateGrid(
        ISourceCache<SWPositionDTO, int> sourceCache,
        VirtualizingRowCollectionOptions<SWPositionDTO, int, SWPositionDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        ICommand? toggleGroupCommand = null,
        Action<SWPositionDTOViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        // Only the source cache is required, and every other argument may be null and then falls
        // back to defaults.
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        // With no caller options, the defaults already carry toggleGroupCommand and configureRow
        // into each new row, so no wrapping is needed.
        var effectiveOptions = options
            ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);

        // Caller options plus a toggle command or configurator produce a fresh options object. The
        // listed settings are copied and RowViewModelFactory is wrapped, leaving the caller's own
        // instance untouched. Settings not listed here are not carried over.
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            effectiveOptions = new VirtualizingRowCollectionOptions<SWPositionDTO, int, SWPositionDTOViewModel>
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
                    // The caller's factory builds the row first, and the extras are layered on
                    // afterwards.
                    var row = options.RowViewModelFactory(projection);
                    // A command already set by the caller's factory is kept. The supplied toggle
                    // command only fills an empty slot.
                    if (toggleGroupCommand != null && row.ToggleGroupCommand == null)
                        row.ToggleGroupCommand = toggleGroupCommand;
                    // configureRow runs last, so it sees the final ToggleGroupCommand and may
                    // still change it.
                    configureRow?.Invoke(row);
                    return row;
                },
            };
        }

        // Rows are keyed by the item's UniqueId.
        var grid = new VirtualGrid<SWPositionDTO, int, SWPositionDTOViewModel>(
            sourceCache,
            item => item.UniqueId,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);

        // Every defined column is shown in the new grid.
        grid.SetDisplayColumns(Columns.All);
        return grid;
    }

    /// <summary>
    /// Creates a VirtualGrid as an Avalonia DataGridViewModel (AutoGrid) for SWPositionDTO.
    /// </summary>
    public static DataGridViewModel<SWPositionDTO, int, SWPositionDTOViewModel> CreateDataGrid(
        ISourceCache<SWPositionDTO, int> sourceCache,
        VirtualizingRowCollectionOptions<SWPositionDTO, int, SWPositionDTOViewModel>? options = null,
        IScheduler? projectionScheduler = null,
        Action<SWPositionDTOViewModel>? configureRow = null,
        Func<int, string>? keyStringSelector = null,
        IEqualityComparer<int>? keyComparer = null)
    {
        // The check runs before any view model is created, so a null cache leaves nothing
        // half-built.
        if (sourceCache == null)
            throw new ArgumentNullException(nameof(sourceCache));

        // The parameterless overload sets default columns and a GridFactory, and that GridFactory
        // is replaced on the next line.
        var viewModel = CreateDataGrid();
        // Arguments given here take precedence over those the view model passes to the factory.
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridProjectionScheduler, gridKeyStringSelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridProjectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? gridKeyStringSelector, keyComparer ?? gridKeyComparer);
        // The configurator is stored after the factory is assigned. This works because the factory
        // reads viewModel.RowConfigurator only when it runs, so later changes to the configurator
        // also reach grids built afterwards.
        viewModel.SetRowConfigurator(configureRow);

        // Columns are set on the view model before Connect hands it the source cache.
        viewModel.WithColumns(Columns.All, Columns.Visible);
        viewModel.Connect(sourceCache);

        return viewModel;
    }

    /// <summary>
    /// No source cache is connected here. The overload that takes a cache calls Connect itself.
    /// </summary>
    public static DataGridViewModel<SWPositionDTO, int, SWPositionDTOViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<SWPositionDTO, int, SWPositionDTOViewModel>();
        viewModel.DefaultAllColumns = Columns.All;
        viewModel.DefaultVisibleColumns = Columns.Visible;
        // Arguments from the view model pass straight through, and RowConfigurator is read at call
        // time, not captured when the factory is assigned.
        viewModel.GridFactory = (cache, toggleCommand, options, projectionScheduler, keyStringSelector, keyComparer) =>
        {
            return CreateGrid(cache, options, projectionScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);
        };

        return viewModel;
    }

    /// <summary>
    /// Creates a DataGridViewModel (AutoGrid) for SWPositionDTO.
    /// Projects rows on the main-thread scheduler.
    /// </summary>
    public static DataGridViewModel<SWPositionDTO, int, SWPositionDTOViewModel> CreateDataGrid(
        ISourceCache<SWPositionDTO, int> sourceCache,
        Action<SWPositionDTOViewModel> configureRow)
    {
        // If DataGridDefaults.NotificationScheduler is null, CreateDefaultRowCollectionOptions
        // falls back to Scheduler.Immediate.
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: DataGridDefaults.NotificationScheduler);
        // The key selector and comparer are left null, so the values the view model passes to
        // GridFactory are used.
        return CreateDataGrid(sourceCache, options, RxApp.MainThreadScheduler, configureRow);
    }

    /// <summary>
    /// Creates a projection-ready view model for SWPositionDTO.
    /// </summary>
    public static SWPositionDTOViewModel CreateRowViewModel(ICommand? toggleGroupCommand = null, Action<SWPositionDTOViewModel>? configureRow = null)
    {
        // ToggleGroupCommand may be null, and such a row has no group-toggle command.
        var row = new SWPositionDTOViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };

        // The configurator runs after the command is assigned, so it can read or replace it.
        configureRow?.Invoke(row);
        return row;
    }

}
