#nullable enable
#pragma warning disable IDE1006 // Naming conventions


using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
using MITEVEX.ViewModels.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.Utils;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using static VirtualGrid.Common.AggregationHelpers;

namespace MITEVEX.ViewModels.ViewModels.CustomBalances;

/// <summary>
/// Grid factory and column definitions for CoinGeckoCoinPickerGridMetadata.
/// </summary>
[VirtualGridMetadata(typeof(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin), GenerateViewModel = true)]
public class CoinGeckoCoinPickerGridMetadata
{
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false, CanBeShown = false)]
    private static string Id(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin coin) => coin.Id;

    [GridColumn("#", AllowSort = true, AllowGroup = false, ColumnWidth = "40")]
    private static int? Rank(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin coin) => coin.MarketCapRank;

    [GridCalculatedColumn("Coin", AllowSort = true, AllowGroup = false, ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CoinGeckoCoinColumn), ColumnWidth = "250")]
    private static global::MITEVEX.ViewModels.VirtualDataGrid.Models.CoinGeckoCoinIdentityValue Coin(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin coin)
        => new(coin.Name, coin.Symbol.ToUpperInvariant());

    [GridColumn("24h change", AllowSort = true, AllowGroup = false, ColumnWidth = "120",
        ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.PercentageColumn),
        CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.PercentageColumnSettingsViewModel),
        SentimentCalculatorType = typeof(global::MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators),
        SentimentCalculatorMethodName = "PositiveNegative")]
    private static decimal? Change(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin coin) => coin.PriceChangePercentage24H;

    [GridCalculatedColumn("24h volume", AllowSort = true, AllowGroup = false, ColumnWidth = "150", ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CurrencyColumn), Format = ColumnFormatting.Abbreviated)]
    private static global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue Volume(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin coin)
        => new("USD", coin.TotalVolume);

    [GridCalculatedColumn("Market cap", AllowSort = true, AllowGroup = false, ColumnWidth = "150", ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CurrencyColumn), Format = ColumnFormatting.Abbreviated)]
    private static global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue MarketCap(global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin coin)
        => new("USD", coin.MarketCap);

    /// <summary>
    /// Column definitions for CoinGeckoCoinPickerGridMetadata.
    /// Access columns via: CoinGeckoCoinPickerGridMetadata.Columns.ColumnName
    /// </summary>
    public static class Columns
    {
        /// <summary>
        /// Column: Id (Key)
        /// </summary>
        public static readonly DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, string> Id = new(
            "Id",
            model => CoinGeckoCoinPickerGridMetadata.Id(model))
        {
            ColumnHeader = @"Id",
            BindingMember = @"Id",
            MemberPath = @"Id",
            ViewModelAccessorDelegate = CoinGeckoCoinPickerGridMetadata.ColumnAccessors.Delegates.Id,
            ViewModelPropertyName = "Id",
            ColumnIndex = 0,
            AllowGroupBy = false,
            AllowSortBy = false,
            CanBeHidden = true,
            CanBeShown = false,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            Aggregation = Aggregate,
            AutoCellWrapperFactory = CoinGeckoMarketCoinAutoCellViewModel.Create
        };

        /// <summary>
        /// Column: Rank
        /// </summary>
        public static readonly DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, int?> Rank = new(
            "Rank",
            model => CoinGeckoCoinPickerGridMetadata.Rank(model))
        {
            ColumnHeader = @"#",
            BindingMember = @"Rank",
            ColumnWidth = GridLength.Parse("40"),
            MemberPath = @"Rank",
            ViewModelAccessorDelegate = CoinGeckoCoinPickerGridMetadata.ColumnAccessors.Delegates.Rank,
            ViewModelPropertyName = "Rank",
            ColumnIndex = 1,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            AutoCellWrapperFactory = CoinGeckoMarketCoinAutoCellViewModel.Create
        };

        /// <summary>
        /// Column: Coin
        /// </summary>
        public static readonly DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CoinGeckoCoinIdentityValue> Coin = new(
            "Coin",
            model => CoinGeckoCoinPickerGridMetadata.Coin(model))
        {
            ColumnHeader = @"Coin",
            BindingMember = @"Coin",
            ColumnWidth = GridLength.Parse("250"),
            ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CoinGeckoCoinColumn),
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.StandardColumnSettingsViewModel(),
            MemberPath = @"Coin",
            ViewModelAccessorDelegate = CoinGeckoCoinPickerGridMetadata.ColumnAccessors.Delegates.Coin,
            ViewModelPropertyName = "Coin",
            ColumnIndex = 2,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            CellWrapperFactory = CoinGeckoCoinIdentityValueCellWithSettings.Create,
            AutoCellWrapperFactory = CoinGeckoMarketCoinAutoCellViewModel.Create
        };

        /// <summary>
        /// Column: Change
        /// </summary>
        public static readonly DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, decimal?> Change = new(
            "Change",
            model => CoinGeckoCoinPickerGridMetadata.Change(model))
        {
            ColumnHeader = @"24h change",
            BindingMember = @"Change",
            ColumnWidth = GridLength.Parse("120"),
            SentimentCalculator = (_, _, value) => global::MITEVEX.ViewModels.VirtualDataGrid.SentimentCalculators.PositiveNegative(value),
            ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.PercentageColumn),
            CellSettingsType = typeof(global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.PercentageColumnSettingsViewModel),
            CellSettingsFactory = () => new global::VirtualGrid.Avalonia.ViewModels.DataGrid.Columns.PercentageColumnSettingsViewModel(),
            MemberPath = @"Change",
            ViewModelAccessorDelegate = CoinGeckoCoinPickerGridMetadata.ColumnAccessors.Delegates.Change,
            ViewModelPropertyName = "Change",
            ColumnIndex = 3,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = false,
            IsEnum = false,
            CellWrapperFactory = DecimalCellWithSettings.Create,
            AutoCellWrapperFactory = CoinGeckoMarketCoinAutoCellViewModel.Create
        };

        /// <summary>
        /// Column: Volume
        /// </summary>
        public static readonly DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> Volume = new(
            "Volume",
            model => CoinGeckoCoinPickerGridMetadata.Volume(model))
        {
            ColumnHeader = @"24h volume",
            BindingMember = @"Volume",
            ColumnWidth = GridLength.Parse("150"),
            Aggregation = global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
            ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CurrencyColumn),
            CellSettingsType = typeof(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel
            {
                Format = global::VirtualGrid.Avalonia.Utils.ColumnFormatting.Currency2,
            },
            MemberPath = @"Volume",
            ViewModelAccessorDelegate = CoinGeckoCoinPickerGridMetadata.ColumnAccessors.Delegates.Volume,
            ViewModelPropertyName = "Volume",
            ColumnIndex = 4,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = CoinGeckoMarketCoinAutoCellViewModel.Create
        };

        /// <summary>
        /// Column: MarketCap
        /// </summary>
        public static readonly DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarketCap = new(
            "MarketCap",
            model => CoinGeckoCoinPickerGridMetadata.MarketCap(model))
        {
            ColumnHeader = @"Market cap",
            BindingMember = @"MarketCap",
            ColumnWidth = GridLength.Parse("150"),
            Aggregation = global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue.Aggregate,
            ColumnType = typeof(global::MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns.CurrencyColumn),
            CellSettingsType = typeof(global::MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel),
            CellSettingsFactory = () => new MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns.CurrencyColumnSettingsViewModel
            {
                Format = global::VirtualGrid.Avalonia.Utils.ColumnFormatting.Currency2,
            },
            MemberPath = @"MarketCap",
            ViewModelAccessorDelegate = CoinGeckoCoinPickerGridMetadata.ColumnAccessors.Delegates.MarketCap,
            ViewModelPropertyName = "MarketCap",
            ColumnIndex = 5,
            AllowGroupBy = false,
            AllowSortBy = true,
            CanBeHidden = true,
            CanBeShown = true,
            Exportable = false,
            Aggregate = true,
            IsEnum = false,
            CellWrapperFactory = CurrencyValueCellWithSettings.Create,
            AutoCellWrapperFactory = CoinGeckoMarketCoinAutoCellViewModel.Create
        };

        /// <summary>
        /// All columns defined for CoinGeckoCoinPickerGridMetadata.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string>> All =
        [Id, Rank, Coin, Change, Volume, MarketCap];

        /// <summary>
        /// Default visible columns for CoinGeckoCoinPickerGridMetadata.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string>> Visible =
        [Rank, Coin, Change, Volume, MarketCap];

        /// <summary>
        /// Columns that can be exported for CoinGeckoCoinPickerGridMetadata.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string>> Exportable =
        [];

        /// <summary>
        /// Columns that can be sorted for CoinGeckoCoinPickerGridMetadata.
        /// </summary>
        public static readonly IReadOnlyList<DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string>> Sortable =
        [Rank, Coin, Change, Volume, MarketCap];

        /// <summary>
        /// The key column for CoinGeckoCoinPickerGridMetadata.
        /// </summary>
        public static DisplayColumn<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string> Key => Id;
    }

    /// <summary>
    /// Cached property accessor delegates for efficient binding.
    /// </summary>
    public static class ColumnAccessors
    {
        public static class Delegates
        {
            public static readonly Func<CoinGeckoMarketCoinViewModel, string> Id = vm => vm.Id;
            public static readonly Func<CoinGeckoMarketCoinViewModel, int?> Rank = vm => vm.Rank;
            public static readonly Func<CoinGeckoMarketCoinViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CoinGeckoCoinIdentityValue> Coin = vm => vm.Coin;
            public static readonly Func<CoinGeckoMarketCoinViewModel, decimal?> Change = vm => vm.Change;
            public static readonly Func<CoinGeckoMarketCoinViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> Volume = vm => vm.Volume;
            public static readonly Func<CoinGeckoMarketCoinViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarketCap = vm => vm.MarketCap;
        }

        public static readonly Func<CoinGeckoMarketCoinViewModel, string> Id = Delegates.Id;
        public static readonly Func<CoinGeckoMarketCoinViewModel, int?> Rank = Delegates.Rank;
        public static readonly Func<CoinGeckoMarketCoinViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CoinGeckoCoinIdentityValue> Coin = Delegates.Coin;
        public static readonly Func<CoinGeckoMarketCoinViewModel, decimal?> Change = Delegates.Change;
        public static readonly Func<CoinGeckoMarketCoinViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> Volume = Delegates.Volume;
        public static readonly Func<CoinGeckoMarketCoinViewModel, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> MarketCap = Delegates.MarketCap;
    }

    /// <summary>
    /// Creates default runtime configuration for the generated coin picker grid.
    /// </summary>
    public static VirtualizingRowCollectionOptions<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> CreateDefaultRowCollectionOptions(
        global::System.Reactive.Concurrency.IScheduler? notificationScheduler = null,
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        Action<CoinGeckoMarketCoinViewModel>? configureRow = null,
        int pageSize = 60,
        int maxTrackedPages = 3)
        => new()
        {
            PageSize = pageSize,
            MaxTrackedPages = maxTrackedPages,
            NotificationScheduler = notificationScheduler
                ?? VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler
                ?? global::System.Reactive.Concurrency.Scheduler.Immediate,
            RowViewModelFactory = projection => CreateRowViewModel(toggleGroupCommand, configureRow)
        };

    /// <summary>
    /// Default runtime configuration for the generated coin picker grid.
    /// </summary>
    public static VirtualizingRowCollectionOptions<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> DefaultRowCollectionOptions
        => CreateDefaultRowCollectionOptions();

    /// <summary>
    /// Creates the DynamicData-based virtual grid for CoinGeckoMarketCoins.
    /// </summary>
    public static VirtualGrid.Common.VirtualGrid<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> CreateGrid(
        ISourceCache<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string> sourceCache,
        VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel>? options = null,
        global::System.Reactive.Concurrency.IScheduler? projectionScheduler = null,
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        Action<CoinGeckoMarketCoinViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));
        var effectiveOptions = options ?? CreateDefaultRowCollectionOptions(toggleGroupCommand: toggleGroupCommand, configureRow: configureRow);
        if (options is not null && (toggleGroupCommand is not null || configureRow is not null))
        {
            effectiveOptions = new VirtualizingRowCollectionOptions<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel>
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
                    var viewModel = options.RowViewModelFactory(projection);
                    if (toggleGroupCommand is not null && viewModel.ToggleGroupCommand is null)
                    {
                        viewModel.ToggleGroupCommand = toggleGroupCommand;
                    }

                    configureRow?.Invoke(viewModel);
                    return viewModel;
                }
            };
        }

        var grid = new VirtualGrid.Common.VirtualGrid<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel>(
            sourceCache,
            item => item.Id,
            projectionScheduler,
            effectiveOptions,
            keyStringSelector,
            keyComparer);
        grid.SetDisplayColumns(CoinGeckoCoinPickerGridMetadata.Columns.All);
        return grid;
    }

    /// <summary>
    /// Creates a DataGridViewModel with grid factory configured for the generated coin picker grid.
    /// </summary>
    public static DataGridViewModel<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> CreateDataGrid(
        DynamicData.ISourceCache<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string> sourceCache,
        VirtualGrid.Common.VirtualizingRowCollectionOptions<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel>? options = null,
        global::System.Reactive.Concurrency.IScheduler? projectionScheduler = null,
        Action<CoinGeckoMarketCoinViewModel>? configureRow = null,
        Func<string, string>? keyStringSelector = null,
        IEqualityComparer<string>? keyComparer = null)
    {
        if (sourceCache is null) throw new ArgumentNullException(nameof(sourceCache));
        var viewModel = CreateDataGrid();
        viewModel.SetRowConfigurator(configureRow);
        viewModel.WithColumns(CoinGeckoCoinPickerGridMetadata.Columns.All, CoinGeckoCoinPickerGridMetadata.Columns.Visible);
        viewModel.GridFactory = (cache, toggleCommand, gridOptions, gridScheduler, gridKeyStringSelector, gridKeyComparer) =>
            CreateGrid(cache, options ?? gridOptions, projectionScheduler ?? gridScheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector ?? gridKeyStringSelector, keyComparer ?? gridKeyComparer);
        viewModel.Connect(sourceCache);
        return viewModel;
    }

    /// <summary>
    /// Creates a DataGridViewModel with grid factory configured for the generated coin picker grid.
    /// </summary>
    public static DataGridViewModel<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> CreateDataGrid()
    {
        var viewModel = new DataGridViewModel<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel>
        {
            DefaultAllColumns = CoinGeckoCoinPickerGridMetadata.Columns.All,
            DefaultVisibleColumns = CoinGeckoCoinPickerGridMetadata.Columns.Visible
        };
        viewModel.GridFactory = (cache, toggleCommand, options, scheduler, keyStringSelector, keyComparer) =>
            CreateGrid(cache, options, scheduler, toggleCommand, viewModel.RowConfigurator, keyStringSelector, keyComparer);

        return viewModel;
    }

    /// <summary>
    /// Creates a DataGridViewModel with grid factory configured for the generated coin picker grid.
    /// </summary>
    public static DataGridViewModel<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string, CoinGeckoMarketCoinViewModel> CreateDataGrid(
        ISourceCache<global::MITEVEX.Models.EngineModels.CoinGeckoMarketCoin, string> sourceCache,
        Action<CoinGeckoMarketCoinViewModel> configureRow)
    {
        var options = CreateDefaultRowCollectionOptions(
            notificationScheduler: VirtualGrid.Avalonia.ViewModels.DataGridDefaults.NotificationScheduler,
            toggleGroupCommand: null,
            configureRow: null);
        return CreateDataGrid(sourceCache, options, ReactiveUI.RxApp.MainThreadScheduler, configureRow);
    }

    public static CoinGeckoMarketCoinViewModel CreateRowViewModel(
        global::System.Windows.Input.ICommand? toggleGroupCommand = null,
        Action<CoinGeckoMarketCoinViewModel>? configureRow = null)
    {
        var rowViewModel = new CoinGeckoMarketCoinViewModel
        {
            ToggleGroupCommand = toggleGroupCommand
        };
        configureRow?.Invoke(rowViewModel);
        return rowViewModel;
    }
}
