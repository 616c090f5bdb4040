using System;
using System.Reactive.Concurrency;
using DynamicData;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

/// <summary>
/// Grid metadata for SWExposureDTO.
/// </summary>
[VirtualGridMetadata(typeof(MITEVEX.Models.DTO.Private.SWExposureDTO), GenerateViewModel = true)]
public partial class SWExposureGridMetadata
{
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static int UniqueId(MITEVEX.Models.DTO.Private.SWExposureDTO dto) => dto.UniqueId;

    [GridColumn(
        "Exchange",
        ColumnType = typeof(ExchangeColumn),
        CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.ExchangeColumnSettingsViewModel),
        AllowGroup = true)]
    private static MITEVEX.WebService.Models.ExchangeName? Exchange(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => dto.ExchangeName;

    [GridColumn(
        "Symbol",
        CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel),
        AllowGroup = true)]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue? SymbolSW(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => string.IsNullOrEmpty(dto.SymbolSW)
            ? null
            : MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue.From(dto.Coin, dto.SymbolSW, dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId);

    [GridColumn("Site", AllowGroup = true, VisibleByDefault = false)]
    private static MITEVEX.WebService.Models.ExchangeSite? Site(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => dto.ExchangeSite;

    [GridColumn(
        "Coin",
        ColumnType = typeof(CoinColumn),
        CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel),
        AllowGroup = true)]
    private static string? Coin(MITEVEX.Models.DTO.Private.SWExposureDTO dto) => dto.Coin;

    [GridColumn("BAL/POS", AllowGroup = true)]
    private static MITEVEX.Models.EngineModels.SWDataType? DataType(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => dto.DataType;

    [GridColumn("Classification", AllowGroup = true)]
    private static string? Classification(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.Utilities.UserFriendlyStrings.ToFriendlyName(dto.Classification);

    [GridCalculatedColumn("Total (Coin)",
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EffectiveExposure(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.Coin, dto.Effective_Exposure);

    [GridColumn(
        "Underlying",
        ColumnType = typeof(CoinColumn),
        CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CoinColumnSettingsViewModel),
        AllowGroup = true)]
    private static string? Underlying(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => dto.Underlying;

    [GridCalculatedColumn("Wallet (Coin)",
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromWalletBalance(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.Coin, dto.EE_FromWalletBalance);

    [GridCalculatedColumn("NAV (Coin)",
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EEFromNav(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.Coin, dto.EE_FromNAV);

    [GridCalculatedColumn("Wallet",
        ColumnType = typeof(UserCurrencyColumn),
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromWalletBalanceUC(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.UserCurrency, dto.EE_FromWalletBalance_UC ?? 0m);

    [GridColumn("Side", AllowGroup = true)]
    private static MITEVEX.Models.EngineModels.PositionSide? Side(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => dto.DataType == MITEVEX.Models.EngineModels.SWDataType.BALANCE
            ? MITEVEX.Models.EngineModels.PositionSide.LONG
            : dto.DataType == MITEVEX.Models.EngineModels.SWDataType.POSITION
                ? (dto.EE_FromPositions >= 0m ? MITEVEX.Models.EngineModels.PositionSide.LONG : MITEVEX.Models.EngineModels.PositionSide.SHORT)
                : MITEVEX.Models.EngineModels.PositionSide.ALL;

    [GridCalculatedColumn("UPnL",
        ColumnType = typeof(UserCurrencyColumn),
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EEFromUPnLUc(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.UserCurrency, dto.EE_FromUPnL_UC ?? 0m);

    [GridCalculatedColumn("NAV",
        ColumnType = typeof(UserCurrencyColumn),
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromNavUc(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.UserCurrency, dto.EE_FromNAV_UC ?? 0m);

    [GridCalculatedColumn("Positions (Coin)",
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromPositions(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.Coin, dto.EE_FromPositions);

    [GridCalculatedColumn("Positions",
        ColumnType = typeof(UserCurrencyColumn),
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromPositionsUc(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.UserCurrency, dto.EE_FromPositions_UC ?? 0m);

    [GridColumn("Acc. Name", AllowGroup = true, Aggregate = true, VisibleByDefault = false)]
    private static string? AccountName(MITEVEX.Models.DTO.Private.SWExposureDTO dto) => dto.AccountName;

    [GridColumn("Symbol (Exch)",
        CellSettingsType = typeof(MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.SymbolColumnSettingsViewModel),
        AllowGroup = true, VisibleByDefault = false)]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue? SymbolExchange(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => string.IsNullOrEmpty(dto.SymbolExchange)
            ? null
            : MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue.From(dto.Coin, dto.SymbolExchange, dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId);

    [GridColumn("User Currency", VisibleByDefault = false)]
    private static string? UserCurrency(MITEVEX.Models.DTO.Private.SWExposureDTO dto) => dto.UserCurrency;

    [GridCalculatedColumn("UPnL (Coin)",
        VisibleByDefault = false,
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromUPnL(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.Coin, dto.EE_FromUPnL);

    [GridCalculatedColumn("Total",
        ColumnType = typeof(UserCurrencyColumn),
        AggregatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue),
        AggregatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative))]
    private static MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EffectiveExposureUc(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.From(dto.UserCurrency, dto.Effective_Exposure_UC ?? 0m);

    [GridColumn("% EE",
        ColumnType = typeof(PercentageColumn),
        CellSettingsType = typeof(VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.PercentageColumnSettingsViewModel),
        SentimentCalculatorType = typeof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = nameof(MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative),
        Aggregate = true)]
    private static decimal? Perc_EE(MITEVEX.Models.DTO.Private.SWExposureDTO dto) => dto.Perc_EE;

    [GridColumn("Asset Type", AllowGroup = true, VisibleByDefault = false)]
    private static string? AssetType(MITEVEX.Models.DTO.Private.SWExposureDTO dto)
        => MITEVEX.Utilities.UserFriendlyStrings.ToFriendlyName(dto.ExchangeInstrumentKind);

    [GridColumn("API Key UniqueId", AllowGroup = true, VisibleByDefault = false)]
    private static string? ApiKeyUniqueId(MITEVEX.Models.DTO.Private.SWExposureDTO dto) => dto.ApiKeyUniqueId;

    public static VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        CreateDefaultRowCollectionOptions(
            IScheduler? notificationScheduler = null,
            global::System.Windows.Input.ICommand? toggleGroupCommand = null,
            Action<SWExposureDTOViewModel>? configureRow = null,
            int pageSize = 60,
            int maxTrackedPages = 3)
    {
        return new VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler ?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler ?? Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };
    }

    public static VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        DefaultRowCollectionOptions => CreateDefaultRowCollectionOptions();

    public static VirtualGrid<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        CreateGrid(
            ISourceCache<MITEVEX.Models.DTO.Private.SWExposureDTO, int> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            global::System.Windows.Input.ICommand? toggleGroupCommand = null,
            Action<SWExposureDTOViewModel>? configureRow = null,
            Func<int, string>? keyStringSelector = null,
            global::System.Collections.Generic.IEqualityComparer<int>? keyComparer = null)
    {
        if (sourceCache == null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        var finalOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);
        if (options != null && (toggleGroupCommand != null || configureRow != null))
        {
            finalOptions = new VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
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
                    var vm = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand != null && vm.ToggleGroupCommand == null)
                    {
                        vm.ToggleGroupCommand = toggleGroupCommand;
                    }
                    configureRow?.Invoke(vm);
                    return vm;
                }
            };
        }

        var grid = new VirtualGrid<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>(
            sourceCache: sourceCache,
            keySelector: static item => item.UniqueId,
            projectionScheduler: projectionScheduler,
            virtualizingOptions: finalOptions,
            keyStringSelector: keyStringSelector,
            keyComparer: keyComparer);
        grid.SetDisplayColumns(SWExposureGridMetadata.Columns.All);
        return grid;
    }

    public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        CreateDataGrid(
            ISourceCache<MITEVEX.Models.DTO.Private.SWExposureDTO, int> sourceCache,
            VirtualizingRowCollectionOptions<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>? options = null,
            IScheduler? projectionScheduler = null,
            Action<SWExposureDTOViewModel>? configureRow = null,
            Func<int, string>? keyStringSelector = null,
            global::System.Collections.Generic.IEqualityComparer<int>? keyComparer = null)
    {
        if (sourceCache == null)
        {
            throw new ArgumentNullException(nameof(sourceCache));
        }

        var viewModel = CreateDataGrid();
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, scheduler, keySelector, comparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? scheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? keySelector, keyComparer ?? comparer);
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(SWExposureGridMetadata.Columns.All, SWExposureGridMetadata.Columns.Visible);
        viewModel.Connect(sourceCache);

        return viewModel;
    }

    public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        CreateDataGrid()
    {
        var viewModel = new VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>();
        viewModel.DefaultAllColumns = SWExposureGridMetadata.Columns.All;
        viewModel.DefaultVisibleColumns = SWExposureGridMetadata.Columns.Visible;
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, scheduler, keySelector, comparer) =>
            CreateGrid(cache, gridOptions, scheduler, toggleCommand, viewModel.RowConfigurator, keySelector, comparer);

        return viewModel;
    }

    public static VirtualGrid.Avalonia.ViewModels.DataGridViewModel<MITEVEX.Models.DTO.Private.SWExposureDTO, int, SWExposureDTOViewModel>
        CreateDataGrid(
            ISourceCache<MITEVEX.Models.DTO.Private.SWExposureDTO, int> sourceCache,
            Action<SWExposureDTOViewModel> configureRow)
    {
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
            configureRow: configureRow);

        return CreateDataGrid(sourceCache, options, ReactiveUI.RxApp.MainThreadScheduler, configureRow);
    }

    public static SWExposureDTOViewModel CreateRowViewModel(
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        Action<SWExposureDTOViewModel>? configureRow = null)
    {
        var rowViewModel = new SWExposureDTOViewModel();
        rowViewModel.ToggleGroupCommand = toggleGroupCommand;
        configureRow?.Invoke(rowViewModel);
        return rowViewModel;
    }
}
